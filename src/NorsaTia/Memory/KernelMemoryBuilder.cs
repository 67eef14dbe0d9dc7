using NorsaTia.Memory.AI;
using NorsaTia.Memory.SemanticKernel;
using Microsoft.SemanticKernel.TextGeneration;

namespace NorsaTia.Memory;

public class PostgresConfig
{
    public string ConnectionString { get; set; } = string.Empty;
}

/// <summary>
/// Gathers the store, the answering model and the embedding model; Build wires them into one
/// in-process engine.
/// </summary>
public class KernelMemoryBuilder
{
    private PostgresConfig? _postgresConfig;
    private ITextGenerationService? _textGenerator;
    private SemanticKernelConfig? _textGeneratorConfig;
    private ITextEmbeddingGenerator? _embeddingGenerator;

    /// <summary>
    /// Stores the partitions in PostgreSQL, one table per index, with a vector column.
    /// </summary>
    public KernelMemoryBuilder WithPostgresMemoryDb(PostgresConfig config)
    {
        _postgresConfig = config;
        return this;
    }

    /// <summary>
    /// The model that answers questions from the facts found.
    /// </summary>
    public KernelMemoryBuilder WithSemanticKernelTextGenerationService(ITextGenerationService service,
        SemanticKernelConfig config)
    {
        _textGenerator = service;
        _textGeneratorConfig = config;
        return this;
    }

    /// <summary>
    /// The model that embeds partitions on import and queries on search: this engine uses one generator for both.
    /// </summary>
    public KernelMemoryBuilder WithCustomEmbeddingGenerator(ITextEmbeddingGenerator service,
        bool useForIngestion = true, bool useForRetrieval = true)
    {
        _embeddingGenerator = service;
        return this;
    }

    /// <summary>
    /// WithPostgresMemoryDb must be called first or this throws NullReferenceException; the two
    /// models are passed on as they were set. T must be a type MemoryServerless converts to, or the
    /// cast throws InvalidCastException.
    /// </summary>
    public T Build<T>() where T : class, IKernelMemory
    {
        return (T)(IKernelMemory)new MemoryServerless(new PostgresMemory(_postgresConfig!.ConnectionString),
            _textGenerator!, _textGeneratorConfig!, _embeddingGenerator!);
    }
}
