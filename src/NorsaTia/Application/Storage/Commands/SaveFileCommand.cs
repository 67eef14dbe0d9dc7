/*
 * Moves an uploaded temporary file into permanent storage, records it in the database and returns
 * the URL clients use to reach it. The handler picks a destination by Biz. Avatars, workspace
 * logos and app icons go under the public wwwroot/_assets tree and get a direct URL. Every other
 * type goes under App_Data/files and gets an id-based URL. Both paths copy through
 * IFileStorageService, then SaveDb adds a FileInfo row and, for avatars, points the user at the
 * new URL in the same SaveChanges call.
 */
using NorsaTia.Application.Storage.Services;
using NorsaTia.Entities;
using NorsaTia.Data;
using FluentValidation;
using NorsaTia.Services;

namespace NorsaTia.Application.Storage.Commands;

/// <summary>
/// TempFilePath must name a file that already exists. FileSize can be rewritten by the thumbnail
/// pre-processor before the handler runs.
/// </summary>
public class SaveFileCommand : RequestCurrentUser, IRequest<string> {
    public required FileStorageBizType Biz { get; set; }
    public string? FileName { get; set; }
    public required string ContentType { get; set; }
    public required long FileSize { get; set; }
    public required string TempFilePath { get; set; }
    public string? Extension { get; set; }
    public string? Data { get; set; }
}

public class SaveFileCommandHandler : IRequestHandler<SaveFileCommand, string> {
    private ApplicationDbContext _db;
    private IDateTime _time;
    private IFileStorageService _storageService;


    public SaveFileCommandHandler(
        ApplicationDbContext db,
        IDateTime time,
        IFileStorageService storageService) {
        _db = db;
        _time = time;
        _storageService = storageService;
    }

    public Task<string> Handle(SaveFileCommand request, CancellationToken cancellationToken) {
        // Calling a save method runs it synchronously until its first await that is not already
        // complete. LocalFileStorageService.SaveAsync copies synchronously and returns a completed
        // task, so with it the copy exists before the temp file is deleted below.
        var storageTask = request.Biz switch {
            FileStorageBizType.UserAvatar => SavePublicFileAsync(request, "user-avatars", cancellationToken),
            FileStorageBizType.WorkspaceLogo => SavePublicFileAsync(request, "workspace-logos", cancellationToken),
            FileStorageBizType.AppIcon => SavePublicFileAsync(request, "app-icons", cancellationToken),
            _ => SavePrivateFileAsync(request, cancellationToken)
        };

        // This line runs no matter how the database work ends, because exceptions from the async
        // save methods are held in the returned task.
        File.Delete(request.TempFilePath);

        return storageTask;
    }

    private async Task<string> SavePublicFileAsync(SaveFileCommand request, string subDir, CancellationToken cancellationToken) {
        // The URL built below is this path without the wwwroot prefix.
        var fileRootPath = $"wwwroot/_assets/{subDir}/";

        // A fresh GUID name keeps uploads that share an original name from replacing each other.
        // Extension is appended as given, for example .jpg.
        var newTempFileName = $"{Guid.NewGuid()}{request.Extension}";
        var storageSrcPath = await _storageService.SaveAsync(request.TempFilePath, newTempFileName, fileRootPath);

        // 存储访问路径
        var url = $"/_assets/{subDir}/{newTempFileName}";

        // Public files still get a database row, with an id unrelated to the GUID in their file
        // name.
        await SaveDb(NewFileId(), request, storageSrcPath, url, cancellationToken);

        return url;
    }

    private async Task<string> SavePrivateFileAsync(SaveFileCommand request, CancellationToken cancellationToken) {
        // Biz is formatted by its enum name, so each business type gets its own folder.
        var fileRootPath = $"App_Data/files/{request.Biz}/";

        // This uses the same GUID naming as public files, but the name never appears in the URL:
        // the file is reached only through the id.
        var newTempFileName = $"{Guid.NewGuid()}{request.Extension}";

        // 上传到完整物理路径
        var storageSrcPath = await _storageService.SaveAsync(request.TempFilePath, newTempFileName, fileRootPath);

        // 存储的文件生成id
        var id = NewFileId();

        // 存储访问路径
        var url = $"/api/storage/files/{id}";

        // 保存到文件信息db
        await SaveDb(id, request, storageSrcPath, url, cancellationToken);

        return url;
    }

    /// <summary>
    /// Format N gives 32 hex digits without hyphens. This string is the Files primary key that
    /// CheckFileCommandHandler looks up.
    /// </summary>
    private string NewFileId() {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Adds the file row and, for avatars, sets the user's AvatarUrl, then saves both in one
    /// SaveChangesAsync so they commit together. If no user is found, the file row is still saved.
    /// CreatedBy and WorkspaceId come from the current user set on the command.
    /// </summary>
    private async Task SaveDb(string id, SaveFileCommand request, string storageSrcPath, string url, CancellationToken cancellationToken) {
        var entity = new NorsaTia.Entities.FileInfo {
            Id = id,
            Biz = request.Biz,
            Url = url,
            FilePath = storageSrcPath,
            ContentType = request.ContentType,
            OriginalFileName = request.FileName,
            FileSize = request.FileSize,
            Extension = request.Extension,
            Data = request.Data,
            WorkspaceId = request.CurrentWorkspaceId,
            CreatedBy = request.CurrentUserId,
            CreatedOn = _time.Now
        };

        _db.Files.Add(entity);

        if (request.Biz == FileStorageBizType.UserAvatar) {
            var userEntity = await _db.Users.FindAsync(new object[] { request.CurrentUserId }, cancellationToken);
            if (userEntity != null) {
                userEntity.AvatarUrl = url;
            }
        }

        await _db.SaveChangesAsync(cancellationToken);
    }
}
