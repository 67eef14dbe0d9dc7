/*
 * Stores and reads files through an HTTP file server found at FileServerUrl, sending
 * FileServerAuthToken as the raw Authorization header value. Uploads post a multipart form holding
 * the file and its category, and reads stream the file back by path.
 */
using Flurl.Http;
using Flurl;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;

namespace NorsaTia.Files.Services;

public class RemoteFileService : IFileService
{
    private readonly string _remoteFileHost;
    private readonly string _remoteAuthToken;
    private readonly ILogger<RemoteFileService> _logger;

    public RemoteFileService(IConfiguration config, ILogger<RemoteFileService> logger)
    {
        _remoteFileHost = config.GetValue<string>("FileServerUrl");
        _remoteAuthToken = config.GetValue<string>("FileServerAuthToken");
        _logger = logger;
    }

    public async Task<Stream> GetAsync(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        // Paths in the form a save returns, such as docs_1/a.png, get the /api/files prefix,
        // giving /api/files/docs_1/a.png on the host.
        if (!filePath.Contains("/api/files"))
        {
            filePath = "/api/files".AppendPathSegment(filePath);
        }

        // HTTP error statuses surface as Flurl exceptions rather than as null.
        return await _remoteFileHost.AppendPathSegment(filePath)
            .WithHeader("Authorization", _remoteAuthToken)
            .GetStreamAsync();
    }

    public async Task<string> SaveAsync(Stream fileStream, string fileName, string category = "")
    {
        if (fileStream == null)
        {
            return string.Empty;
        }

        var resp = await _remoteFileHost.AppendPathSegment("/api/files/upload")
            .WithHeader("Authorization", _remoteAuthToken)
            .PostMultipartAsync(content =>
            {
                content.AddFile("file", fileStream, fileName);
                content.AddString("category", category);
            },
            HttpCompletionOption.ResponseContentRead
        ).ReceiveString();

        _logger.LogInformation("Remote file {@fileName} saved: {@resp}", fileName, resp);

        // The snake_case JSON reply becomes a FileModel; stripping /api/files leaves a path like
        // /docs_1/a.png that GetAsync accepts again.
        var file = JsonSerializer.Deserialize<FileModel>(resp, SnakeCaseJsonOptions.Instance);
        return file.UrlPath?.Replace("/api/files", "");
    }
}
