/*
 * HTTP endpoints for uploading and downloading stored files. UploadAsync restricts public business
 * types to non-SVG image extensions, writes the upload to a temporary file, sends a
 * SaveFileCommand and returns the URL it produced. GetAsync admits a caller that is authenticated
 * or that presents a valid JWT in the query string. It then resolves the id through
 * CheckFileCommand and streams the physical file with scripts blocked.
 */
using System.Globalization;
using NorsaTia.Application.Storage.Commands;
using NorsaTia.Application.Storage.Models;
using FluentValidation;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using NorsaTia.Infrastructure.Attributes;
using NorsaTia.Infrastructure.Extensions;

namespace NorsaTia.Application.Storage.Controllers;

public class StorageController : ApiController {
    [HttpPost("storage/upload")]
    [ProducesResponseType(typeof(FileUploadResult), 200)]
    public async Task<IActionResult> UploadAsync(IFormFile file, [FromForm] FileStorageBizType biz,
        [FromForm] string? data = null) {
        var fileName = file.FileName;
        var fileSize = file.Length;
        var contentType = file.ContentType;
        // The extension is lower-cased with the current culture, and .jpeg becomes .jpg so both
        // spellings are stored under one extension.
        var extension = Path.GetExtension(fileName).ToLower(CultureInfo.CurrentCulture);
        if (extension == ".jpeg") {
            extension = ".jpg";
        }

        // avatars, logos and icons are served from the public web root: only images that run no script go there
        if (biz is FileStorageBizType.UserAvatar or FileStorageBizType.WorkspaceLogo or FileStorageBizType.AppIcon
            && !(new FileExtensionContentTypeProvider().TryGetContentType(extension, out var imageType)
                 && imageType.StartsWith("image/") && imageType != "image/svg+xml")) {
            // The extension decides, not the client's ContentType. For example, .png maps to
            // image/png and passes, while .svg maps to image/svg+xml and is rejected. An unknown
            // extension maps to nothing and is rejected too. Other business types skip this check.
            return BadRequest("Only images can be uploaded as avatars, logos or icons");
        }

        var tempFileName = $"{Guid.NewGuid()}{extension}";
        // The temp name keeps the normalised extension, which the thumbnail pre-processor relies
        // on to pick an image encoder.
        var tempFilePath = Path.Combine(Path.GetTempPath(), tempFileName);

        await using (var stream = new FileStream(tempFilePath, FileMode.Create)) {
            await file.CopyToAsync(stream);
            // The stream is flushed and closed before the command is sent, because the
            // pre-processor reopens this path to load the image.
            await stream.FlushAsync();
        }

        var cmd = new SaveFileCommand {
            FileName = fileName,
            FileSize = fileSize,
            ContentType = contentType,
            TempFilePath = tempFilePath,
            Biz = biz,
            Extension = extension,
            Data = data
        };
        // SaveFileCommandHandler takes CurrentUserId and CurrentWorkspaceId from here for
        // CreatedBy, WorkspaceId and the avatar update.
        cmd.SetCurrentUser(Context.UserPrincipal);
        var fileUrl = await Sender.Send(cmd);

        return Ok(new FileUploadResult {
            Url = fileUrl
        });
    }

    /// <summary>
    /// AllowAnonymous lets requests without a session reach the method, which then enforces access
    /// itself through the token and identity checks below.
    /// </summary>
    [HttpGet("storage/files/{file_id}")]
    [ProducesResponseType(typeof(PhysicalFileResult), 200)]
    [AllowAnonymous]
    public async Task<IActionResult> GetAsync(
        [FromRoute(Name = "file_id")] string fileId,
        [FromServices] ILogger<StorageController> logger,
        [FromServices] IOptionsMonitor<JwtBearerOptions> jwtOptions,
        [FromQuery] string? token = null) {
        // The token is logged only as *** or null, never its value.
        logger.LogInformation( "Get file {fileId} with token {token} by {userAgent} from {ip}",
            fileId,
            token.IsNullOrWhiteSpace() ? null : "***",
            Request.Headers.UserAgent,
            Request.HttpContext.Connection.RemoteIpAddress);

        if (token.IsNullOrWhiteSpace()) {
            if (User.Identity?.IsAuthenticated == false) {
                return Unauthorized();
            }
        }
        else if (!(await new JsonWebTokenHandler().ValidateTokenAsync(token,
                     jwtOptions.Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters)).IsValid) {
            // A supplied token is checked with the JwtBearer scheme's own
            // TokenValidationParameters, so a link carrying a token works without an Authorization
            // header. An invalid token is refused even when the request is otherwise signed in.
            return Unauthorized();
        }

        var cmd = new CheckFileCommand {
            FileId = fileId,
            Token = token
        };
        cmd.SetCurrentUser(Context.UserPrincipal);
        var checkFileResult = await Sender.Send(cmd);

        // A missing row and a deleted physical file both answer 404.
        if (!checkFileResult.IsExist) {
            return NotFound();
        }

        // uploaded pages and images are shown, but no script of theirs runs
        Response.Headers.ContentSecurityPolicy = "script-src 'none'";
        // PhysicalFile needs the absolute path CheckFileCommandHandler built, and serves the file
        // with the content type recorded at upload.
        return PhysicalFile(checkFileResult.FileSrcFullPath!, checkFileResult.ContentType!);
    }
}
