/*
 * Resolves a stored file id to a physical file that can be served. The handler looks the id up in
 * the Files table and checks that the recorded FilePath still exists on disk. It then returns a
 * CheckFileResult carrying an absolute path, the stored content type and the original name. A
 * missing row and a missing file both give the same NotExists result.
 */
using NorsaTia.Data;

namespace NorsaTia.Application.Storage.Commands;

public class CheckFileResult {
    /// <summary>
    /// 指示目标文件是否存在
    /// </summary>
    public bool IsExist { get; set; }

    /// <summary>
    /// 到目标文件的完整物理路径
    /// </summary>
    public string? FileSrcFullPath { get; set; }

    /// <summary>
    /// 目标文件的ContentType
    /// </summary>
    public string? ContentType { get; set; }

    /// <summary>
    /// 目标文件的下载名称
    /// </summary>
    public string? DownloadFileName { get; set; }

    public static CheckFileResult NotExists() =>
        new() { IsExist = false };

    public static CheckFileResult Exists(string fileSrcPath, string contentType, string? downloadFileName) => new() {
        IsExist = true,
        FileSrcFullPath = fileSrcPath,
        ContentType = contentType,
        DownloadFileName = downloadFileName
    };
}

public class CheckFileCommand : RequestCurrentUser, IRequest<CheckFileResult> {
    public required string FileId { get; set; }
    public string? Token { get; set; }
}

public class CheckFileCommandHandler : IRequestHandler<CheckFileCommand, CheckFileResult> {
    ApplicationDbContext _db;

    public CheckFileCommandHandler(ApplicationDbContext db) {
        _db = db;
    }

    public async Task<CheckFileResult> Handle(CheckFileCommand request, CancellationToken cancellationToken) {
        // The lookup is by primary key, which is the 32-digit id string created when
        // SaveFileCommandHandler saved the file.
        var file = await _db.Files.FindAsync(new object[] { request.FileId }, cancellationToken);
        if (file == null)
            return CheckFileResult.NotExists();

        
        // 检查物理文件是否不存在
        if (!File.Exists(file.FilePath)) {
            return CheckFileResult.NotExists();
        }

        // Path.Combine returns FilePath unchanged when it is already absolute. A relative path,
        // like those SaveFileCommandHandler stores, is rooted at the current directory, which is
        // also what File.Exists above resolved it against.
        return CheckFileResult.Exists(Path.Combine(Directory.GetCurrentDirectory(), file.FilePath), file.ContentType, file.OriginalFileName);
    }
}
