/*
 * Names shared by the memory engine: the reserved tags written on partitions, the default index
 * name and the names of the import steps.
 */
namespace NorsaTia.Memory;

public static class Constants
{
    // Tags the engine writes on every partition, as "name:value"
    public const string ReservedDocumentIdTag = "__document_id";
    public const string ReservedFileTypeTag = "__file_type";
    public const string ReservedFilePartitionNumberTag = "__part_n";
    public const string ReservedFileSectionNumberTag = "__sect_n";
    public const char ReservedEqualsChar = ':';

    /// <summary>
    /// The index name used for "default".
    /// </summary>
    public const string DefaultIndex = "default";

    // Pipeline steps
    public const string PipelineStepsExtract = "extract";
    public const string PipelineStepsPartition = "partition";
    public const string PipelineStepsGenEmbeddings = "gen_embeddings";
    public const string PipelineStepsSaveRecords = "save_records";

    /// <summary>
    /// The step names in order, from text extraction through partitioning and embedding to saving
    /// records.
    /// </summary>
    public static readonly string[] DefaultPipeline =
    [
        PipelineStepsExtract, PipelineStepsPartition, PipelineStepsGenEmbeddings, PipelineStepsSaveRecords
    ];
}
