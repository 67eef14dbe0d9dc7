/*
 * MediatR pre-processor that runs before SaveFileCommandHandler and shrinks user avatars and app
 * icons in place. It picks a square target size by Biz and loads the temporary image. It then
 * applies the stored orientation and crops and resizes the image. The result overwrites the same
 * temp path, and the command's FileSize is updated so the stored row matches the new file.
 */
using NorsaTia.Infrastructure.Attributes;
using MediatR.Pipeline;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace NorsaTia.Application.Storage.Commands;

/// <summary>
/// 缩略图处理程序
/// </summary>
[ServiceOrder(0)]
public class SaveFileCommandThumbnailProcessor : IRequestPreProcessor<SaveFileCommand> {
    private ILogger<SaveFileCommandThumbnailProcessor> _logger;

    /// <summary>
    /// 优化和启用缩略图处理的文件类型
    /// </summary>
    private readonly HashSet<FileStorageBizType> _enabledBizTypes = new() {
        FileStorageBizType.UserAvatar,
        FileStorageBizType.AppIcon
    };

    public SaveFileCommandThumbnailProcessor(ILogger<SaveFileCommandThumbnailProcessor> logger) {
        _logger = logger;
    }

    public async Task Process(SaveFileCommand request, CancellationToken cancellationToken) {
        // Every other business type returns before the file is opened, leaving it untouched.
        if (!_enabledBizTypes.Contains(request.Biz))
            return;

        _logger.LogInformation("Processing user avatar thumbnail");

        ResizeOptions resizeOptions;

        switch (request.Biz) {
            case FileStorageBizType.UserAvatar:
                // Avatars target 256 by 256. Crop fills the whole square and cuts off the
                // overflow, and Compand resizes in linear light.
                resizeOptions = new ResizeOptions {
                    Size = new Size(256, 256),
                    Mode = ResizeMode.Crop,
                    Compand = true
                };
                break;
            case FileStorageBizType.AppIcon:
                resizeOptions = new ResizeOptions {
                    Size = new Size(1024, 1024),
                    Mode = ResizeMode.Crop,
                    Compand = true
                };
                break;

            default:
                resizeOptions = new ResizeOptions {
                    Size = new Size(1024, 1024),
                    Mode = ResizeMode.Crop,
                    Compand = true
                };
                break;
        }

        using var image = await Image.LoadAsync(request.TempFilePath, cancellationToken);

        // Images smaller than the target on either side are not enlarged; the square shrinks to
        // the shorter side. For example, a 300 by 200 avatar has height 200 below 256, so it
        // becomes 200 by 200. A 512 by 512 avatar becomes 256 by 256.
        if (image.Width < resizeOptions.Size.Width
            || (image.Height < resizeOptions.Size.Height)) {
            var acceptMinLength = Math.Min(image.Width, image.Height);
            resizeOptions = new ResizeOptions {
                Size = new Size(acceptMinLength, acceptMinLength),
                Mode = ResizeMode.Crop,
                Compand = true
            };
        }

        using var newImage = image.Clone(x => x.AutoOrient().Resize(resizeOptions));

        // The original is deleted and the result is written to the same path, so TempFilePath
        // stays valid for the handler. The encoder is chosen from the file's extension.
        File.Delete(request.TempFilePath);
        await newImage.SaveAsync(request.TempFilePath, cancellationToken);

        var fileInfo = new FileInfo(request.TempFilePath);

        if (fileInfo.Exists) {
            // FileSize now holds the resized file's length, which SaveDb stores.
            request.FileSize = fileInfo.Length;
        }
    }
}
