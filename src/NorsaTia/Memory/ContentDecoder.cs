using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using Microsoft.AspNetCore.StaticFiles;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace NorsaTia.Memory;

/// <summary>
/// Extracts the text of a file: plain text and markdown as they are, HTML as the lines of its texts (without scripts and styles),
/// PDF page by page, Word (docx) paragraph by paragraph.
/// </summary>
internal static class ContentDecoder
{
    private const string MsWordType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    private static readonly FileExtensionContentTypeProvider MimeTypes = new();

    /// <summary>
    /// The type is judged only from the file extension. Unknown ones give octet-stream, which
    /// Extract rejects.
    /// </summary>
    public static string GetMediaType(string fileName) =>
        MimeTypes.TryGetContentType(fileName, out var type) ? type : "application/octet-stream";

    /// <summary>
    /// The text of each section of the content: a page of a PDF, else the whole text.
    /// </summary>
    public static List<string> Extract(byte[] content, string mediaType)
    {
        switch (mediaType)
        {
            case "text/html":
                var html = new HtmlDocument();
                // Always decodes as UTF-8, whatever charset the page declares.
                html.LoadHtml(Encoding.UTF8.GetString(content));
                // ToList copies the node list before the removals change the tree. SelectNodes
                // returns null when nothing matches.
                foreach (var node in html.DocumentNode.SelectNodes("//script|//style")?.ToList() ?? [])
                {
                    node.Remove();
                }

                // Each text node becomes one line, including whitespace-only ones.
                return [string.Join("\n", html.DocumentNode.SelectNodes("//text()")?.Select(n => HtmlEntity.DeEntitize(n.InnerText)) ?? [])];
            case "application/pdf":
                using (var pdf = PdfDocument.Open(content))
                {
                    // The pages are read into a list while the document is still open, since it is
                    // disposed on leaving the block.
                    return pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)).ToList();
                }
            case MsWordType:
                using (var word = WordprocessingDocument.Open(new MemoryStream(content), false))
                {
                    // Takes the paragraphs of the main body, including those in tables, but not
                    // headers or footers.
                    return [string.Join("\n", word.MainDocumentPart!.Document!.Body!.Descendants<Paragraph>().Select(p => p.InnerText))];
                }
            case "application/json":
            case not null when mediaType.StartsWith("text/"):
                return [Encoding.UTF8.GetString(content)];
            default:
                // A null media type also ends up here.
                throw new NotSupportedException($"No text extractor for the content type '{mediaType}'");
        }
    }
}
