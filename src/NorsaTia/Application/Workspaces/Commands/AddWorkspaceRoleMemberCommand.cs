/*
 * Carries a request to grant one workspace role to a set of users. WorkspaceId is excluded from
 * JSON, so it must be set after the body is read.
 */
using System.Text.Json.Serialization;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Workspaces.Commands;

public class AddWorkspaceRoleMemberCommand : RequestCurrentUser, IRequest
{
    [JsonIgnore]
    public string WorkspaceId { get; set; } = null!;

    public string RoleKey { get; set; } = null!;

    public string[] UserIds { get; set; } = null!;
}
