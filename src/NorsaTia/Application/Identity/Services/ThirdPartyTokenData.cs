/*
 * JSON shape of a decoded third-party token, mapping snake_case names to nullable properties so
 * missing fields can be detected before use.
 */
using System.Text.Json.Serialization;

namespace NorsaTia.Application.Identity.Services;

public class ThirdPartyTokenData
{
    [JsonPropertyName("hash")]
    public string? Hash { get; set; }

    [JsonPropertyName("app_id")]
    public string? AppId { get; set; } // ThirdParty Id

    [JsonPropertyName("user_id")]
    public string? UserId { get; set; }

    /// <summary>
    /// Unix time in seconds; it also forms the last part of the hashed string.
    /// </summary>
    [JsonPropertyName("expired_time")]
    public long? ExpiredTime { get; set; }
}
