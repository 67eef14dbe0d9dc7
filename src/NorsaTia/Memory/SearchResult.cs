namespace NorsaTia.Memory;

public class SearchResult
{
    /// <summary>
    /// The documents found, each with its matching partitions, most relevant first.
    /// </summary>
    public List<Citation> Results { get; set; } = [];
}

public class Citation
{
    /// <summary>
    /// The file name, or the URL of a web page.
    /// </summary>
    public string SourceName { get; set; } = string.Empty;

    /// <summary>
    /// The partitions of this document that matched, most relevant first.
    /// </summary>
    public List<Partition> Partitions { get; set; } = [];

    public class Partition
    {
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Cosine similarity between the query and the partition.
        /// </summary>
        public float Relevance { get; set; }

        /// <summary>
        /// Counted from 0 over the whole document.
        /// </summary>
        public int PartitionNumber { get; set; }

        /// <summary>
        /// Counted from 1.
        /// </summary>
        public int SectionNumber { get; set; }

        public TagCollection Tags { get; set; } = new();
    }
}

/// <summary>
/// When NoResult is true, Result holds the configured not-found text and NoResultReason says why.
/// </summary>
public class MemoryAnswer
{
    public bool NoResult { get; set; }

    public string NoResultReason { get; set; } = string.Empty;

    public string Result { get; set; } = string.Empty;
}
