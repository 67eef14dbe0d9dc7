/*
 * Describes one logged action on a message, carrying the Dapper table and key attributes as well
 * as an Entity Framework mapping.
 */
using System.Text.Json.Serialization;
using Dapper.Smoothie;

namespace NorsaTia.Templates.Chat.Entities;

[Table("chat_message_logs")]
public class ChatMessageLog
{
    /// <summary>
    /// Message Log Id
    /// </summary>
    [ExplicitKey]
    public required string Id { get; set; }

    public required string MessageId { get; set; }

    /// <summary>
    /// Action Name
    /// </summary>
    public required string Action { get; set; }

    /// <summary>
    /// Action Data
    /// </summary>
    public ChatMessageLogData? Data { get; set; }

    /// <summary>
    /// Date Time
    /// </summary>
    public required DateTime CreatedAt { get; set; }
}

public class ChatMessageLogData
{
    private IDictionary<string, object?>? _extensionData;

    /// <summary>
    /// When serialized, each dictionary entry becomes a top-level property of the JSON object, so
    /// the jsonb column holds keys such as plugin_name directly. On reading, properties that match
    /// no member are collected here.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, object?>? ExtensionData { get => _extensionData; set => _extensionData = value; }

    /// <summary>
    /// Copies the dictionary but not its values, so both copies share the same value objects; a
    /// null dictionary stays null.
    /// </summary>
    public virtual ChatMessageLogData Clone()
    {
        var result = new ChatMessageLogData();
        result.ExtensionData = ExtensionData == null ? null : new Dictionary<string, object?>(ExtensionData);
        return result;
    }
}
