/*
 * Contract for writing a thumbnail of a source image to a destination stream.
 */
using System.Threading.Tasks;
using System.IO;

namespace NorsaTia.Files;

public interface IImageThumbnailGenerator
{
    Task CreateThumbnailAsync(Stream source, string mimeType, Stream destination, int width = 256);
}
