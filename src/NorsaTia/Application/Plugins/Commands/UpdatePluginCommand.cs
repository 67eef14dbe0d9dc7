/*
 * Carries the edited fields of an existing plugin, which is found by Id within the current
 * workspace. The remaining fields mirror the create command, and the update handler copies them
 * onto the stored entity.
 */
using System.Text.Json;
using NorsaTia.Entities;
using MediatR;

namespace NorsaTia.Application.Plugins.Commands;

public class UpdatePluginCommand : RequestCurrentUser, IRequest
{
    public Guid Id { get; set; }
    public required string CodeName { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }
    public AgentPluginStatus Status { get; set; }
    public AgentPluginType Type { get; set; }
    public AgentPluginLevel Level { get; set; }
    public JsonDocument? EnvUiData { get; set; }
    public string? AppId { get; set; }
    public string? DebugSessionId { get; set; }
    public string? Body { get; set; }
}
