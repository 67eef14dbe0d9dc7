/*
 * Response body of an upload, carrying the URL returned by SaveFileCommand.
 */
namespace NorsaTia.Application.Storage.Models;

public class FileUploadResult {
    public string? Url { get; set; }
}
