/*
 * Stores files on the local disk. Both SaveAsync overloads fall back to a default directory when
 * none is given and create the directory if needed. They write the file under the new name and
 * return the combined path, which stays relative when the directory is relative. The returned
 * tasks are already complete.
 */
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Services;

namespace NorsaTia.Application.Storage.Services;

public class LocalFileStorageService : IFileStorageService, ITransientService {
    private const string DEFAULT_FILE_DIRECTORY = "./_assets/files/";

    public Task<string> SaveAsync(
        string originalFilePath, string newFileName,
        string? newFileDirectory = null) {
        if (string.IsNullOrWhiteSpace(originalFilePath))
            throw new ArgumentNullException(nameof(originalFilePath));

        if (string.IsNullOrWhiteSpace(newFileName))
            throw new ArgumentNullException(nameof(newFileName));

        newFileDirectory = newFileDirectory.IsNullOrWhiteSpace() ? DEFAULT_FILE_DIRECTORY : newFileDirectory;

        if (!Directory.Exists(newFileDirectory))
            Directory.CreateDirectory(newFileDirectory);

        var newFilePath = Path.Combine(newFileDirectory, newFileName);
        // Overwrite is on, so an existing file with the same name is replaced. For example,
        // wwwroot/_assets/app-icons/ plus a.png returns wwwroot/_assets/app-icons/a.png.
        File.Copy(originalFilePath, newFilePath, true);

        return Task.FromResult(newFilePath);
    }

    public Task<string> SaveAsync(byte[] fileBytes, string newFileName,
        string? newFileDirectory = null) {
        // An empty array is rejected with the same exception as null.
        if (fileBytes == null || fileBytes.Length == 0)
            throw new ArgumentNullException(nameof(fileBytes));

        if (string.IsNullOrWhiteSpace(newFileName))
            throw new ArgumentNullException(nameof(newFileName));

        newFileDirectory = newFileDirectory.IsNullOrWhiteSpace() ? DEFAULT_FILE_DIRECTORY : newFileDirectory;

        if (!Directory.Exists(newFileDirectory))
            Directory.CreateDirectory(newFileDirectory);

        var newFilePath = Path.Combine(newFileDirectory, newFileName);
        File.WriteAllBytes(newFilePath, fileBytes);

        return Task.FromResult(newFilePath);
    }
}
