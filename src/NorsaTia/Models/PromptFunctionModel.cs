/*
 * A prompt function entry with type, value and display text; Children lets entries nest into a
 * tree.
 */
namespace NorsaTia.Models;

public class PromptFunctionModel
{
    public required string Type { get; set; }
    public required string Value { get; set; }
    public string? Label { get; set; }
    public string? Detail { get; set; }
    public string? Snippet { get; set; }

    public List<PromptFunctionModel>? Children { get; set; }
}
