/*
 * Storage abstraction where the path returned by a save is the path GetAsync later accepts.
 */
using System.IO;
using System.Threading.Tasks;

namespace NorsaTia.Files;

public interface IFileService
{
    Task<string> SaveAsync(Stream fileStream, string fileName, string category = "");
    Task<Stream> GetAsync(string filePath);
}
