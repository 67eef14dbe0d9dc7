/*
 * Declares the knowledge base operations. Content enters through three import routes: a file path,
 * a stream with an optional file name, and a web page address. Each route can take a document id,
 * tags, an index, a list of steps and a caller context. Documents or whole indexes can be deleted,
 * and content is read back by similarity search or by asking a question.
 */
using NorsaTia.Memory.Abstractions;

namespace NorsaTia.Memory;

/// <summary>
/// A knowledge base: documents are imported into an index (extracted, partitioned, embedded and stored),
/// then searched by similarity and asked about.
/// </summary>
public interface IKernelMemory
{
    Task<string> ImportDocumentAsync(string filePath, string? documentId = null, TagCollection? tags = null,
        string? index = null, IEnumerable<string>? steps = null, IContext? context = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The stream route takes an optional file name beside the content.
    /// </summary>
    Task<string> ImportDocumentAsync(Stream content, string? fileName = null, string? documentId = null,
        TagCollection? tags = null, string? index = null, IEnumerable<string>? steps = null, IContext? context = null,
        CancellationToken cancellationToken = default);

    Task<string> ImportWebPageAsync(string url, string? documentId = null, TagCollection? tags = null,
        string? index = null, IEnumerable<string>? steps = null, IContext? context = null,
        CancellationToken cancellationToken = default);

    Task DeleteDocumentAsync(string documentId, string? index = null, CancellationToken cancellationToken = default);

    Task DeleteIndexAsync(string? index = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// minRelevance defaults to 0 and limit to -1, the values a caller sends when it sets no
    /// threshold and no count.
    /// </summary>
    Task<SearchResult> SearchAsync(string query, string? index = null, MemoryFilter? filter = null,
        double minRelevance = 0, int limit = -1, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same index, filter and relevance arguments as SearchAsync but no limit.
    /// </summary>
    Task<MemoryAnswer> AskAsync(string question, string? index = null, MemoryFilter? filter = null,
        double minRelevance = 0, CancellationToken cancellationToken = default);
}
