/*
 * Loads an image with ImageSharp, rotates it to match its orientation metadata, crops it to a
 * width-by-width square and writes it as PNG.
 */
using System.Threading.Tasks;
using System.IO;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp;
using System;

namespace NorsaTia.Files.Services;

public sealed class ImageMagickThumbnailGenerator : IImageThumbnailGenerator
{
    public async Task CreateThumbnailAsync(Stream source, string mimeType, Stream destination, int width = 256)
    {
        using var image = Image.Load(source);
        // Crop mode fills the square and trims the overflow, so an 800x600 image at width 256
        // scales to about 341x256 first.
        using var thumbnail = image
            .Clone(x => x.AutoOrient().Resize(new ResizeOptions
            {
                Size = new Size(width, width),
                Mode = ResizeMode.Crop,
                Compand = true
            }));
        await thumbnail.SaveAsPngAsync(destination);
    }
}
