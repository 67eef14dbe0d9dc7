/*
 * Saves a file under a new name, either from an existing file path or from raw bytes, optionally
 * into a given directory.
 */
using NorsaTia.Infrastructure.Services;

namespace NorsaTia.Application.Storage.Services;

public interface IFileStorageService : ITransientService
{
    Task<string> SaveAsync(string originalFilePath, string newFileName, string? newFileDirectory = null);
    Task<string> SaveAsync(byte[] fileBytes, string newFileName, string? newFileDirectory = null);
}
