/*
 * Stores files on local virtual disks chosen by the shared weighted balancer. Saves return a path
 * that begins with the disk name. Reads map that first segment back to the disk's directory and
 * refuse anything that resolves outside it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace NorsaTia.Files.Services;

public class LocalFileService : IFileService
{
    private readonly VirtualDiskLoadBalancer _diskBalancer;
    private readonly ILogger<LocalFileService> _logger;

    public LocalFileService(VirtualDiskLoadBalancer diskBalancer, ILogger<LocalFileService> logger)
    {
        _diskBalancer = diskBalancer;
        _logger = logger;
    }

    /// <summary>
    /// Returns null rather than throwing for an empty path, an unknown disk, an escaping path or a
    /// missing file; the caller must dispose the stream.
    /// </summary>
    public Task<Stream> GetAsync(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return Task.FromResult<Stream>(null);
        }

        var physicalFilePath = GetPhysicalFilePath(filePath);
        if (string.IsNullOrWhiteSpace(physicalFilePath) || !File.Exists(physicalFilePath))
        {
            return Task.FromResult<Stream>(null);
        }

        return Task.FromResult<Stream>(File.OpenRead(physicalFilePath));
    }

    private string GetPhysicalFilePath(string filePath)
    {
        // Example: /api/files/docs_1/photos/a.png splits into docs_1, photos and a.png, and docs_1
        // is replaced by its disk Path, giving /upload/photos/a.png.
        var paths = filePath.Replace("/api/files/", string.Empty).Split('/');
        var vdName = paths[0];
        var virtualDisk = _diskBalancer.GetDisk(vdName);
        if (virtualDisk is null)
        {
            return string.Empty;
        }
        paths[0] = virtualDisk.Path;
        var physicalPath = Path.Combine(paths);
        if (!IsWithinDisk(virtualDisk.Path, physicalPath))
        {
            return string.Empty;
        }
        return physicalPath;
    }

    /// <summary>
    /// With root /upload, the path /upload/../etc has the relative path ../etc and is refused; a
    /// rooted relative result means the path is on another drive.
    /// </summary>
    private static bool IsWithinDisk(string diskPath, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(diskPath) ? "." : diskPath);
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }

    public Task<string> SaveAsync(Stream fileStream, string fileName, string category = "")
    {
        if (fileStream == null)
        {
            return Task.FromResult(string.Empty);
        }

        var virtualDisk = _diskBalancer.GetDisk();
        var id = Guid.NewGuid().ToString();
        var extension = Path.GetExtension(fileName).ToLower();
        var dirPath = string.IsNullOrWhiteSpace(category) ? DateTime.Now.ToString("yyyy-MM-dd")
            : Path.Combine(category, DateTime.Now.ToString("yyyy-MM-dd"));
        var dir = Path.Combine(virtualDisk.Path, dirPath);
        if (!IsWithinDisk(virtualDisk.Path, dir))
        {
            return Task.FromResult(string.Empty);
        }

        var di = new DirectoryInfo(dir);
        if (!di.Exists)
        {
            di.Create();
        }

        var targetStream = File.Create(Path.Combine(dir, id + extension));
        using (targetStream)
        {
            fileStream.CopyTo(targetStream);
        }

        // Files are named by a new GUID plus the lowercased extension inside category and
        // local-date folders; the returned path starts with the disk Name, not its Path, so
        // GetAsync can resolve it.
        return Task.FromResult(Path.Combine(virtualDisk.Name, dirPath, id + extension));
    }
}
