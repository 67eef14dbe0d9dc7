/*
 * Defines the stored agent plugin record in agent_plugins and the metadata that describes its
 * callable functions, their parameters and return schema. The metadata keeps a function list and
 * also captures any extra JSON members through extension data, so it can carry fields beyond this
 * model. It can be cloned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.SemanticKernel;

namespace NorsaTia.Entities;

[Table("agent_plugins")]
public class AgentPlugin : EntityBase
{
    public Guid Id { get; set; }

    public required string CodeName { get; set; }

    public required string Name { get; set; }

    public string? Description { get; set; }

    public AgentPluginStatus Status { get; set; }

    public AgentPluginType Type { get; set; }

    public AgentPluginLevel Level { get; set; }

    public string? Body { get; set; }

    public JsonDocument? EnvUiData { get; set; }

    public AgentPluginMetadata? Metadata { get; set; }
    public string? WorkspaceId { get; set; }

    public string? AppId { get; set; }
}

public class AgentPluginMetadata
{
    private IDictionary<string, object>? _extensionData;

    /// <summary>
    /// Has no default, so it stays null until assigned, unlike Parameters below.
    /// </summary>
    public AgentPluginFunctionModel[] FunctionList { get; set; }

    /// <summary>
    /// Gets or sets the manifest's extension data, for cases where the manifest's data schema is extended beyond this model type.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, object>? ExtensionData
    {
        get => this._extensionData;
        set
        {
            this._extensionData = value;
        }
    }

    /// <summary>
    /// Only the dictionary is copied, so adding or removing keys on the clone leaves the original
    /// alone; FunctionList and the dictionary's values are the same references in both objects.
    /// </summary>
    public virtual AgentPluginMetadata Clone()
    {
        return new AgentPluginMetadata
        {
            FunctionList = this.FunctionList,
            ExtensionData = this.ExtensionData is null ? null : new Dictionary<string, object>(this.ExtensionData),
        };
    }

}

public class AgentPluginFunctionModel
{
    public required string Name { get; set; }

    public string? Description { get; set; }

    public bool IsApi { get; set; }

    public bool IsMcp { get; set; }

    /// <summary>
    /// Defaults to an empty array, so a function with no parameters can be enumerated without a
    /// null check.
    /// </summary>
    public AgentPluginFunctionParameter[] Parameters { get; set; } = Array.Empty<AgentPluginFunctionParameter>();

    public AgentPluginFunctionReturnParameter? ReturnParameters { get; set; }
}

public class AgentPluginFunctionReturnParameter
{
    public string? Description { get; set; }

    /// <summary>
    /// Holds the Semantic Kernel JSON schema that describes the returned value.
    /// </summary>
    public KernelJsonSchema Schema { get; set; }
}
