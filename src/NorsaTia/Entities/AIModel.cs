/*
 * Stores an AI model set up for a workspace in the ai_model table, with its connection settings
 * held in a nested options record.
 */
namespace NorsaTia.Entities;

[Table("ai_model")]
public class AIModel : EntityBase
{
    [Key]
    public int Id { get; set; }

    public required string WorkspaceId { get; set; }

    public required string Name { get; set; }

    
    public AIServiceType Type { get; set; }

    public required string ModelId { get; set; }

    public AIModelOptions? Options { get; set; }

    public bool IsDisabled { get; set; }
    public bool IsDefault { get; set; }

    /// <summary>
    /// Joins WorkspaceId and ModelId with an underscore, so workspace "w1" and model id "m2" give
    /// "w1_m2".
    /// </summary>
    public string GetServiceId()
    {
        return WorkspaceId + "_" + ModelId;
    }
}

public record AIModelOptions
{
    public required string Model { get; set; }

    public string? Endpoint { get; set; }

    public required string Key { get; set; }

    public string? OrgId { get; set; }

    public string? Provider { get; set; }

    public int MaxInputTokens { get; set; }

    /// <summary>
    /// The OpenAI connector posts to its HttpClient's base address, so a custom endpoint (with its /v1) becomes it.
    /// </summary>
    public HttpClient GetCustomOpenAIHttpClient() => new() { BaseAddress = new Uri(Endpoint!.TrimEnd('/') + "/") };
}
