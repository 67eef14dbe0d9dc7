using System.Security.Cryptography;

namespace NorsaTia.Infrastructure;

public class IdGenerator
{
    /// <summary>
    /// Shared by all instances, so ids are unique only within one process.
    /// </summary>
    private static long _last;

    /// <summary>
    /// A short, unique, time-ordered id in base 62.
    /// </summary>
    public string NewAppId()
    {
        long next, last;
        do
        {
            last = Interlocked.Read(ref _last);
            // Microseconds from the clock, or last + 1 if that is higher. If the clock reads 5 ms,
            // the id is 5000, and a second call in the same ms gets 5001.
            next = Math.Max(last + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);
        } while (Interlocked.CompareExchange(ref _last, next, last) != last);

        return Base62Converter.Encode(next);
    }

    /// <summary>
    /// A random string of decimal digits.
    /// </summary>
    public string GenerateRandomNumber(int length) =>
        string.Concat(Enumerable.Range(0, length).Select(_ => RandomNumberGenerator.GetInt32(10)));
}

public static class ObjectId
{
    /// <summary>
    /// 32 hex digits without hyphens, ordered by creation time.
    /// </summary>
    public static string NewId() => Guid.CreateVersion7().ToString("N");
}
