/*
 * Checks, reads and writes base64 images: it tests a string against a data-URI pattern, turns a
 * file into base64, and saves a data URI to disk. Saved files get a generated name whose extension
 * comes from the MIME type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace NorsaTia.Infrastructure;

public abstract class Base64ImageHelper
{
    /// <summary>
    /// Only these MIME types can be saved. Keys are compared case-sensitively, so "image/JPEG" is
    /// rejected.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypesToExtension = new()
        {
            { "image/jpeg", ".jpg" },
            { "image/png", ".png" },
            { "image/gif", ".gif" },
            { "image/bmp", ".bmp" },
            { "image/tiff", ".tiff" },
            { "image/svg+xml", ".svg" },
            { "image/webp", ".webp" }
        };

    public static bool IsBase64ImageUrl(string imageUrl)
    {
        if (string.IsNullOrEmpty(imageUrl))
            return false;

        // 定义一个正则表达式来匹配 base64 图片 URL
        Regex regex = new("^data:image\\/[a-zA-Z]+;base64,[A-Za-z0-9+/=]+$");

        // 使用正则表达式检查
        return regex.IsMatch(imageUrl);
    }

    public static string ConvertImageToBase64(string imagePath)
    {
        return Convert.ToBase64String(File.ReadAllBytes(imagePath));
    }

    public static (string filename, string? mimeType) Save(string base64Url, string outputDirectory)
    {
        // 解析 Data URI 格式
        var parts = base64Url.Split(["base64,"], StringSplitOptions.None);
        if (parts.Length != 2)
        {
            throw new ArgumentException("Input is not a valid base64 data URI.", nameof(base64Url));
        }

        var mediaTypePart = parts[0];
        // Splitting "data:image/png;" on ':' and ';' gives ["data", "image/png", ""], so index 1
        // holds the MIME type.
        var mediaTypeParts = mediaTypePart.Split([":", ";"], StringSplitOptions.None);

        string? mimeType = mediaTypeParts.Length > 1 ? mediaTypeParts[1] : string.Empty;
        string base64Data = parts[1];
        // 查找文件扩展名
        if (!MimeTypesToExtension.TryGetValue(mimeType, out string? extension))
        {
            throw new NotSupportedException($"MIME type '{mimeType ?? string.Empty}' is not supported or unknown.");
        }

        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
        // The name is the millisecond timestamp, then a 32-character GUID without dashes, then the
        // mapped extension.
        var filename = timestamp + Guid.NewGuid().ToString("N") + extension;

        // 解码 Base64 数据并保存文件
        var outputPath = Path.Combine(outputDirectory, filename);

        // Base64 that is not valid throws FormatException here, before any file is written.
        var imageBytes = Convert.FromBase64String(base64Data);
        File.WriteAllBytes(outputPath, imageBytes);
        return (filename, mimeType);
    }
}
