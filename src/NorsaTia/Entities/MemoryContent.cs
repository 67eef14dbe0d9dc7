/*
 * Models a stored chunk of memory content and its metadata. Metadata can be frozen: after that,
 * setting ExtensionData throws and the dictionary is wrapped as read-only. Clone returns an
 * unfrozen copy with its own dictionary. The text subclass adds a character count that its own
 * Clone carries over.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace NorsaTia.Entities;

public class MemoryContent : EntityBase
{
    public required string Id { get; set; }

    public required string WorkspaceId { get; set; }

    public required string CollectionKey { get; set; }

    public int Rank { get; set; }

    public required string Content { get; set; }

    /// <summary>
    /// Starts as an empty metadata instance, so it is non-null unless replaced.
    /// </summary>
    public MemoryContentMetadata Metadata { get; set; } = new MemoryContentMetadata();

    public MemoryContentType ContentType { get; set; }

    public MemoryContentStatus Status { get; set; }
}

public class MemoryContentMetadata
{
    private IDictionary<string, object>? _extensionData;

    /// <summary>
    /// Nothing in the class sets this back to false; only a new instance or Clone gives an editable
    /// copy.
    /// </summary>
    private bool _isFrozen;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the additional data in the metadata.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, object>? ExtensionData
    {
        get => this._extensionData;
        set
        {
            // The guard runs before the assignment, so a frozen instance keeps its existing
            // dictionary.
            this.ThrowIfFrozen();
            this._extensionData = value;
        }
    }

    public bool IsFrozen => this._isFrozen;

    /// <summary>
    /// Only the ExtensionData setter checks the flag, so Title and subclass properties can still be
    /// set after freezing. Wrapping the dictionary means callers that read it through the getter
    /// cannot add keys.
    /// </summary>
    public virtual void Freeze()
    {
        this._isFrozen = true;
        if (this._extensionData is not null)
        {
            this._extensionData = new ReadOnlyDictionary<string, object>(this._extensionData);
        }
    }

    /// <summary>
    /// The copy is built fresh, so it is not frozen. Copying a ReadOnlyDictionary into a new
    /// Dictionary yields a writable one.
    /// </summary>
    public virtual MemoryContentMetadata Clone()
    {
        return new MemoryContentMetadata
        {
            Title = this.Title,
            ExtensionData = this.ExtensionData is null ? null : new Dictionary<string, object>(this.ExtensionData),
        };
    }

    protected void ThrowIfFrozen()
    {
        if (this._isFrozen)
        {
            throw new InvalidOperationException("MemoryContentMetadata are frozen and cannot be modified.");
        }
    }
}

public class TextMemoryContentMetadata : MemoryContentMetadata
{
    [JsonPropertyName("character_count")]
    public int CharacterCount { get; set; }

    /// <summary>
    /// base.Clone returns the base type, so its copied title and dictionary are moved into a new
    /// TextMemoryContentMetadata along with the character count.
    /// </summary>
    public override MemoryContentMetadata Clone()
    {
        var clone = base.Clone();
        return new TextMemoryContentMetadata
        {
            Title = clone.Title,
            ExtensionData = clone.ExtensionData,
            CharacterCount = this.CharacterCount,
        };
    }
}
