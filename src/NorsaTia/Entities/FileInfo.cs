/*
 * Stored file record in the files table with an explicit string id. It links a storage path and
 * URL to a business type, content type and size.
 */
using NorsaTia.Application.Storage;

namespace NorsaTia.Entities;

[Table("files")]
public class FileInfo : EntityBase
{
    [ExplicitKey]
    public required string Id { get; set; }

    public required string Url { get; set; }

    public required string FilePath { get; set; }

    public required FileStorageBizType Biz { get; set; }

    public required string ContentType { get; set; }

    /// <summary>
    /// A long, so sizes beyond the range of an int fit.
    /// </summary>
    public required long FileSize { get; set; }

    public string? OriginalFileName { get; set; }

    public string? Extension { get; set; }
    public string? Data { get; set; }
    public string? WorkspaceId { get; set; }
}
