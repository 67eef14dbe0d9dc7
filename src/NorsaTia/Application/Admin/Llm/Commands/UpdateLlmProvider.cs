/*
 * Defines the commands to edit, soft-delete and toggle a provider; the CurrentUserId the handlers
 * stamp comes from the RequestCurrentUser base.
 */
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace NorsaTia.Application.Admin.Llm.Commands;
public class UpdateLlmProviderCommand : RequestCurrentUser, IRequest<string>
{
    public string Id { get; set; }
    required public string Type { get; set; }
    required public string Name { get; set; }
    /// <summary>
    /// Must be set when the command is built, but an empty or whitespace value keeps the stored
    /// key.
    /// </summary>
    required public string Key { get; set; }
    required public string Endpoint { get; set; }
    public string? OrgId { get; set; }
    public string? Description { get; set; }
    public bool IsDisabled { get; set; } 
}


public class DeleteLlmProviderCommand : RequestCurrentUser, IRequest<string>
{
    required public string Id { get; set; }
}

public class UpdateLlmProviderStatusCommand : RequestCurrentUser, IRequest<string>
{
    required public string Id { get; set; }
    public bool IsDisabled { get; set; }
}
