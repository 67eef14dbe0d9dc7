using System.Collections;

namespace NorsaTia.Infrastructure;

/// <summary>
/// A page of items with the total count of all items.
/// </summary>
public interface IResultList<out T> : IEnumerable<T>
{
    long Total { get; }
}

public static class ResultList
{
    /// <summary>
    /// Total may exceed the item count. The items aren't copied and are enumerated again on each
    /// pass.
    /// </summary>
    public static IResultList<T> Create<T>(long total, IEnumerable<T> items) => new Page<T>(total, items);

    private sealed class Page<T>(long total, IEnumerable<T> items) : IResultList<T>
    {
        public long Total { get; } = total;

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
