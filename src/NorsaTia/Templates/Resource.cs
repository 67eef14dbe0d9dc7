namespace NorsaTia.Templates;

/// <summary>
/// A response that carries links to what can be done with it next.
/// </summary>
public abstract class Resource
{
    public Dictionary<string, ResourceLink> Links { get; } = new();

    /// <summary>
    /// Adding a link under a rel that is already present replaces the earlier link, so each rel
    /// holds one link.
    /// </summary>
    public void AddLink(string rel, string method, string href, object? metadata = null) =>
        Links[rel] = new ResourceLink { Method = method, Href = href, Metadata = metadata };
}

public class ResourceLink
{
    public required string Method { get; set; }

    public required string Href { get; set; }

    public object? Metadata { get; set; }
}
