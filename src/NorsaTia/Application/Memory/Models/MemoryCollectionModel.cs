using System;
using NorsaTia.Entities;
using NorsaTia.Memory;

namespace NorsaTia.Application.Memory.Models;

/// <summary>
/// Represents a content chunk read or written with kernel memory
/// </summary>
public class MemoryContentChunkMeasureModel
{
    /// <summary>
    /// Text value to embed and search against.
    /// Tables are the same as text, but include the header at the beginning of each partition.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Partitions are sub-chunks of the "section number" within a file or webpage
    /// </summary>
    public int PartitionNumber { get; set; }

    /// <summary>
    /// Sections are outer chunks used to group pages of a file or paragraphs of a webpage
    /// </summary>
    public int SectionNumber { get; set; }

    /// <summary>
    /// Tags stored in the memory partition
    /// </summary>
    public TagCollection Tags { get; set; } = new TagCollection();

    public float Relevance { get; set; }
}

/// <summary>
/// Represents a content chunk read or written with kernel memory
/// </summary>
public class MemoryContentChunkModel
{
    /// <summary>
    /// Text value to embed and search against.
    /// Tables are the same as text, but include the header at the beginning of each partition.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Partitions are sub-chunks of the "section number" within a file or webpage
    /// </summary>
    public int PartitionNumber { get; set; }

    /// <summary>
    /// Sections are outer chunks used to group pages of a file or paragraphs of a webpage
    /// </summary>
    public int SectionNumber { get; set; }
}

public class MemoryContentModel
{
    /// <summary>
    /// Id and Content are required, so every object initializer must set them. FromDomain takes
    /// both from the domain object.
    /// </summary>
    public required string Id { get; set; }
    public int Rank { get; set; }
    public required string Content { get; set; }
    public MemoryContentType ContentType { get; set; }
    public MemoryContentStatus Status { get; set; }

    public DateTime ModifiedOn { get; set; }

    /// <summary>
    /// Maps stored content to the model. ModifiedOn falls back to CreatedOn, so content that was
    /// never modified reports its creation time.
    /// </summary>
    public static MemoryContentModel FromDomain(MemoryContent domain)
    {
        return new MemoryContentModel
        {
            Id = domain.Id,
            Rank = domain.Rank,
            Content = domain.Content,
            ContentType = domain.ContentType,
            Status = domain.Status,
            ModifiedOn = domain.ModifiedOn ?? domain.CreatedOn,
            Metadata = domain.Metadata,
        };
    }

    /// <summary>
    /// Starts as an empty metadata instance, which FromDomain replaces with the domain object's
    /// metadata.
    /// </summary>
    public MemoryContentMetadata Metadata { get; set; } = new MemoryContentMetadata();
}
public class MemoryContentAnswerModel
{
    /// <summary>
    /// Answer and Reason may be null. NoResult stays false unless it is set.
    /// </summary>
    public bool NoResult { get; set; }
    public string? Answer { get; set; }
    public string? Reason { get; set; }
}
public class MemoryModel
{
    public required string Key { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Copies only the key, name and description from the collection.
    /// </summary>
    public static MemoryModel FromDomain(MemoryCollection domain)
    {
        return new MemoryModel
        {
            Key = domain.Key,
            Name = domain.Name,
            Description = domain.Description,
        };
    }
}
