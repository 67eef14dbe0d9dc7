/*
 * Flat read model of an agent plugin: FromDomain copies each listed property of an AgentPlugin
 * into a new PluginModel, with no lookups or conversion.
 */
using System.Text.Json;
using NorsaTia.Entities;

namespace NorsaTia.Application.Plugins.Models;

public class PluginModel {
    public Guid Id { get; set; }
    public required string CodeName { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    
    public AgentPluginStatus Status { get; set; }
    
    public AgentPluginType Type { get; set; }
    
    public AgentPluginLevel Level { get; set; }
    
    public JsonDocument? EnvUiData { get; set; }
    public AgentPluginMetadata Metadata { get; set; }

    public string? WorkspaceId { get; set; }
    public string? AppId { get; set; }
    
    /// <summary>
    /// EnvUiData is a JsonDocument, which is a class, so the model and the domain object share one
    /// instance. Disposing it through either one affects both.
    /// </summary>
    public static PluginModel FromDomain(AgentPlugin domain) {
        return new PluginModel {
            Id = domain.Id,
            CodeName = domain.CodeName,
            Name = domain.Name,
            Description = domain.Description,
            Status = domain.Status,
            Type = domain.Type,
            Level = domain.Level,
            EnvUiData = domain.EnvUiData,
            Metadata = domain.Metadata,
            WorkspaceId = domain.WorkspaceId,
            AppId = domain.AppId
        };
    }
}
