/*
 * One chunk written to the reply stream: its type, optional text and optional finish reason.
 */
namespace NorsaTia.Templates.Chat.Models;

public class StreamMessageModel(StreamMessageType type, string? content = null, string? finishReason = null)
{
    public StreamMessageType Type { get; set; } = type;

    public string? Content { get; set; } = content;

    public string? FinishReason { get; set; } = finishReason;
}
