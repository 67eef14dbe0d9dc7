/*
 * Request to replace a workspace role's name, description and permissions. WorkspaceId and Key are
 * excluded from JSON, so they are set outside the body. Permissions defaults to an empty array.
 */
using System.Text.Json.Serialization;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Workspaces.Commands;

public class UpdateWorkspaceRoleCommand : RequestCurrentUser, IRequest<WorkspaceRole>
{
    [JsonIgnore]
    public string WorkspaceId { get; set; } = null!;

    [JsonIgnore]
    public string Key { get; set; } = null!;

    public string Name { get; set; } = null!;
    public string? Description { get; set; }

    public string[] Permissions { get; set; } = [];
}
