/*
 * Runs a document memory in process on top of PostgresMemory. Imports turn a file, a stream or a
 * web page into bytes and hand them to ImportAsync, which runs the named pipeline steps in order:
 * extracted sections feed partitioning, partitions feed embedding, and both are stored under the
 * document id. SearchAsync embeds the query, asks the store for the nearest partitions and groups
 * them into one citation per document. AskAsync builds on SearchAsync, packs the most relevant
 * partition texts into a token budget and has the text generator answer from them. A null index
 * means Constants.DefaultIndex in every call.
 */
using System.Text;
using NorsaTia.Memory.Abstractions;
using NorsaTia.Memory.AI;
using NorsaTia.Memory.Configs;
using NorsaTia.Memory.SemanticKernel;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.TextGeneration;

namespace NorsaTia.Memory;

/// <summary>
/// The memory engine, run in process: imports run their pipeline steps at once, search and ask read the store.
/// </summary>
public class MemoryServerless : IKernelMemory
{
    private static readonly HttpClient WebClient = new();

    private readonly PostgresMemory _store;
    private readonly ITextGenerationService _textGenerator;
    private readonly SemanticKernelConfig _textGeneratorConfig;
    private readonly ITextEmbeddingGenerator _embeddingGenerator;
    private readonly TextPartitioningOptions _partitioningOptions = new();
    private readonly SearchClientConfig _searchConfig = new();

    internal MemoryServerless(PostgresMemory store, ITextGenerationService textGenerator,
        SemanticKernelConfig textGeneratorConfig, ITextEmbeddingGenerator embeddingGenerator)
    {
        _store = store;
        _textGenerator = textGenerator;
        _textGeneratorConfig = textGeneratorConfig;
        _embeddingGenerator = embeddingGenerator;
    }

    public async Task<string> ImportDocumentAsync(string filePath, string? documentId = null,
        TagCollection? tags = null, string? index = null, IEnumerable<string>? steps = null, IContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var fileName = Path.GetFileName(filePath);
        return await ImportAsync(await File.ReadAllBytesAsync(filePath, cancellationToken), fileName,
            ContentDecoder.GetMediaType(fileName), documentId, tags, index, steps, cancellationToken);
    }

    public async Task<string> ImportDocumentAsync(Stream content, string? fileName = null, string? documentId = null,
        TagCollection? tags = null, string? index = null, IEnumerable<string>? steps = null, IContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // ImportAsync takes a byte array, so the whole stream is copied into memory first. A
        // stream without a file name is imported as content.txt, which is then both its source
        // name and the name its media type is read from.
        using var bytes = new MemoryStream();
        await content.CopyToAsync(bytes, cancellationToken);
        fileName ??= "content.txt";
        return await ImportAsync(bytes.ToArray(), fileName, ContentDecoder.GetMediaType(fileName), documentId, tags,
            index, steps, cancellationToken);
    }

    public async Task<string> ImportWebPageAsync(string url, string? documentId = null, TagCollection? tags = null,
        string? index = null, IEnumerable<string>? steps = null, IContext? context = null,
        CancellationToken cancellationToken = default)
    {
        // The URL itself becomes the source name. A response without a Content-Type header is
        // imported as text/html, and a non-success status throws before anything is stored.
        using var response = await WebClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await ImportAsync(await response.Content.ReadAsByteArrayAsync(cancellationToken), url,
            response.Content.Headers.ContentType?.MediaType ?? "text/html", documentId, tags, index, steps,
            cancellationToken);
    }

    public Task DeleteDocumentAsync(string documentId, string? index = null,
        CancellationToken cancellationToken = default)
    {
        return _store.DeleteDocumentAsync(index ?? Constants.DefaultIndex, documentId, cancellationToken);
    }

    public Task DeleteIndexAsync(string? index = null, CancellationToken cancellationToken = default)
    {
        return _store.DeleteIndexAsync(index ?? Constants.DefaultIndex, cancellationToken);
    }

    public async Task<SearchResult> SearchAsync(string query, string? index = null, MemoryFilter? filter = null,
        double minRelevance = 0, int limit = -1, CancellationToken cancellationToken = default)
    {
        var embedding = (await _embeddingGenerator.GenerateEmbeddingBatchAsync([query], cancellationToken))[0];
        // A limit of zero or less falls back to the configured maximum match count. A null filter
        // becomes an empty tag list, and the store's containment test matches every partition
        // against an empty list.
        var found = await _store.SearchAsync(index ?? Constants.DefaultIndex, embedding,
            filter?.ToKeyValuePairs() ?? [], minRelevance, limit > 0 ? limit : _searchConfig.MaxMatchesCount,
            cancellationToken);

        // one citation per document, in the order of its best partition
        return new SearchResult
        {
            Results = found
                .GroupBy(f => f.Partition.Tags[Constants.ReservedDocumentIdTag][0]!)
                .Select(g => new Citation
                {
                    SourceName = g.First().SourceName,
                    Partitions = g.Select(f => f.Partition).ToList()
                })
                .ToList()
        };
    }

    public async Task<MemoryAnswer> AskAsync(string question, string? index = null, MemoryFilter? filter = null,
        double minRelevance = 0, CancellationToken cancellationToken = default)
    {
        var noAnswer = new MemoryAnswer { NoResult = true, Result = _searchConfig.EmptyAnswer };
        var found = await SearchAsync(question, index, filter, minRelevance, _searchConfig.MaxMatchesCount,
            cancellationToken);

        // the most relevant facts that fit in the model's window beside the prompt and the answer
        var prompt = _searchConfig.AnswerPrompt.Replace("{{$input}}", question.Trim())
            .Replace("{{$notFound}}", _searchConfig.EmptyAnswer);
        // The prompt is counted with the question and the empty-answer text filled in, but before
        // the facts replace {{$facts}}, and the answer tokens are held back as well. For example,
        // a MaxTokenTotal of 8192, a 600-token prompt and 300 answer tokens leave 7292 tokens for
        // facts.
        var tokensLeft = _textGeneratorConfig.MaxTokenTotal - AppTokenizer.Count(prompt) - _searchConfig.AnswerTokens;
        var facts = new StringBuilder();
        foreach (var (citation, partition) in found.Results
                     .SelectMany(c => c.Partitions.Select(p => (c, p)))
                     .OrderByDescending(f => f.p.Relevance))
        {
            var fact = string.Format(_searchConfig.FactTemplate, citation.SourceName, partition.Relevance,
                partition.Text);
            var size = AppTokenizer.Count(fact);
            // The loop stops at the first fact that does not fit and does not look further down
            // for smaller ones. The facts are therefore always the most relevant prefix, taken
            // across all documents.
            if (size > tokensLeft) break;
            tokensLeft -= size;
            facts.Append(fact);
        }

        // There are no facts when the search found nothing or when even the first fact was larger
        // than the budget; in either case the model is not called.
        if (facts.Length == 0)
        {
            noAnswer.NoResultReason = "No relevant memories available";
            return noAnswer;
        }

        var settings = new PromptExecutionSettings
        {
            ExtensionData = new Dictionary<string, object>
            {
                ["max_tokens"] = _searchConfig.AnswerTokens,
                ["temperature"] = 0
            }
        };
        var answer = (await _textGenerator.GetTextContentsAsync(prompt.Replace("{{$facts}}", facts.ToString().Trim()),
            settings, cancellationToken: cancellationToken)).FirstOrDefault()?.Text?.Trim() ?? string.Empty;
        // A reply counts as no answer when it equals EmptyAnswer, ignoring case, once surrounding
        // quotes, apostrophes and periods are trimmed.
        if (answer.Trim('"', '\'', '.').Equals(_searchConfig.EmptyAnswer, StringComparison.OrdinalIgnoreCase))
        {
            noAnswer.NoResultReason = "No relevant memories found";
            return noAnswer;
        }

        return new MemoryAnswer { Result = answer };
    }

    private async Task<string> ImportAsync(byte[] content, string sourceName, string mediaType, string? documentId,
        TagCollection? tags, string? index, IEnumerable<string>? steps, CancellationToken cancellationToken)
    {
        // When no id is given, a new GUID written as 32 hex digits without hyphens becomes the
        // document id, and the method returns it.
        documentId ??= Guid.NewGuid().ToString("N");
        // These lists carry state from one step to the next. A step that runs before the step it
        // depends on sees an empty list, so partitioning before extracting yields no partitions.
        List<string> sections = [];
        List<Citation.Partition> partitions = [];
        float[][] embeddings = [];
        foreach (var step in steps ?? Constants.DefaultPipeline)
        {
            switch (step)
            {
                case Constants.PipelineStepsExtract:
                    sections = ContentDecoder.Extract(content, mediaType);
                    break;
                case Constants.PipelineStepsPartition:
                    partitions = Partition(sections, documentId, mediaType, tags);
                    break;
                case Constants.PipelineStepsGenEmbeddings:
                    embeddings = partitions.Count == 0
                        ? []
                        : await _embeddingGenerator.GenerateEmbeddingBatchAsync(
                            partitions.Select(p => p.Text).ToList(), cancellationToken);
                    break;
                case Constants.PipelineStepsSaveRecords:
                    // Zip stops at the shorter list, so saving without generated embeddings stores
                    // no partitions but still clears the document's earlier ones.
                    await _store.UpsertDocumentAsync(index ?? Constants.DefaultIndex, documentId, sourceName,
                        partitions.Zip(embeddings).ToList(), cancellationToken);
                    break;
                default:
                    // An unknown step throws only when it is reached, after the earlier steps,
                    // including any save, have already run.
                    throw new NotSupportedException($"Unknown pipeline step '{step}'");
            }
        }

        return documentId;
    }

    /// <summary>
    /// Gathers the lines of each section into partitions of at most the partition token size;
    /// a line longer than that is cut between words.
    /// </summary>
    private List<Citation.Partition> Partition(List<string> sections, string documentId, string mediaType,
        TagCollection? tags)
    {
        // The limit is the smaller of the paragraph setting and the embedding model's own token
        // limit.
        var maxTokens = Math.Min(_partitioningOptions.MaxTokensPerParagraph, _embeddingGenerator.MaxTokens);
        var partitions = new List<Citation.Partition>();
        var text = new StringBuilder();
        var tokens = 0;
        // Section numbers are one-based. Add runs after every section, so a partition never holds
        // lines from two sections.
        for (var section = 1; section <= sections.Count; section++)
        {
            foreach (var line in sections[section - 1].Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                foreach (var (piece, size) in CutLine(line, maxTokens))
                {
                    // A piece that would push the count past the limit first closes the current
                    // partition. For example, with a limit of 100, lines of 60 and 50 tokens end
                    // up in two partitions, while lines of 60 and 40 share one.
                    if (tokens + size > maxTokens) Add(section);
                    text.Append(piece).Append('\n');
                    tokens += size;
                }
            }

            Add(section);
        }

        return partitions;

        void Add(int section)
        {
            if (text.Length == 0) return;
            var partitionTags = new TagCollection();
            // The caller's tags are copied into new lists for each partition, so partitions do not
            // share value lists with each other or with the caller.
            foreach (var tag in tags ?? [])
            {
                partitionTags[tag.Key] = [..tag.Value];
            }

            partitionTags.Add(Constants.ReservedDocumentIdTag, documentId);
            partitionTags.Add(Constants.ReservedFileTypeTag, mediaType);
            // The partition number is the count before this partition is added. It is therefore
            // zero-based and keeps running across sections, and the store builds each row id from
            // it.
            partitionTags.Add(Constants.ReservedFilePartitionNumberTag, partitions.Count.ToString());
            partitionTags.Add(Constants.ReservedFileSectionNumberTag, section.ToString());
            partitions.Add(new Citation.Partition
            {
                Text = text.ToString().Trim(),
                PartitionNumber = partitions.Count,
                SectionNumber = section,
                Tags = partitionTags
            });
            text.Clear();
            tokens = 0;
        }
    }

    private IEnumerable<(string Piece, int Size)> CutLine(string line, int maxTokens)
    {
        var lineSize = _embeddingGenerator.CountTokens(line);
        if (lineSize <= maxTokens)
        {
            yield return (line, lineSize);
            yield break;
        }

        var piece = new StringBuilder();
        var size = 0;
        // Longer lines are split on single spaces. Each word is counted with a leading space, and
        // the current piece is yielded before any word that would overflow it.
        foreach (var word in line.Split(' '))
        {
            var wordSize = _embeddingGenerator.CountTokens(" " + word);
            // The non-empty check keeps a word that alone exceeds the limit from yielding an empty
            // piece; such a word becomes a piece by itself, over the limit. For example, with a
            // limit of 5 and words of 2 tokens each, every piece holds two words.
            if (size + wordSize > maxTokens && piece.Length > 0)
            {
                yield return (piece.ToString(), size);
                piece.Clear();
                size = 0;
            }

            piece.Append(piece.Length == 0 ? word : " " + word);
            size += wordSize;
        }

        yield return (piece.ToString(), size);
    }
}
