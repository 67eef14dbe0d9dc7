namespace NorsaTia.Memory;

/// <summary>
/// Tags of a document or partition: a name with one or more values.
/// </summary>
public class TagCollection : Dictionary<string, List<string?>>
{
    /// <summary>
    /// Appends to the name's list, creating it on first use; duplicate values are kept.
    /// </summary>
    public void Add(string key, string? value)
    {
        if (!TryGetValue(key, out var values))
        {
            this[key] = values = [];
        }

        values.Add(value);
    }

    /// <summary>
    /// The tags as "name:value" pairs, the form they are stored in.
    /// </summary>
    internal string[] ToKeyValuePairs() =>
        this.SelectMany(t => t.Value.Select(v => t.Key + Constants.ReservedEqualsChar + v)).ToArray();

    /// <summary>
    /// Each pair is cut at its first separator, so a value may contain the separator, and a pair
    /// without one gives a null value. ToKeyValuePairs writes null as an empty value, so null comes
    /// back as an empty string.
    /// </summary>
    internal static TagCollection FromKeyValuePairs(IEnumerable<string> pairs)
    {
        var tags = new TagCollection();
        foreach (var pair in pairs)
        {
            var cut = pair.IndexOf(Constants.ReservedEqualsChar);
            tags.Add(cut < 0 ? pair : pair[..cut], cut < 0 ? null : pair[(cut + 1)..]);
        }

        return tags;
    }
}

/// <summary>
/// Partitions match a filter when they carry all its tags.
/// </summary>
public class MemoryFilter : TagCollection
{
    /// <summary>
    /// A filter needs all of its tags, so two different ids match no partition that carries only
    /// one.
    /// </summary>
    public MemoryFilter ByDocument(string docId)
    {
        Add(Constants.ReservedDocumentIdTag, docId);
        return this;
    }
}
