/*
 * Request to enable or disable a workspace. Id is excluded from JSON, and both properties are
 * required.
 */
using System.Text.Json.Serialization;
using MediatR;

namespace NorsaTia.Application.Workspaces.Commands;

public class UpdateWorkspaceStatusCommand : IRequest
{
    [JsonIgnore]
    public required string Id { get; set; }

    public required bool IsDisabled { get; set; }
}
