/*
 * Cache contract where each entry's lifetime is given in seconds.
 */
namespace NorsaTia.Cache
{
    public interface ICache
    {
        bool ContainsKey(string key);

        T Get<T>(string key);

        void Set<T>(string key, T value, int seconds);

        void Remove(string key);
    }
}
