/*
 * Defines the commands to edit, soft-delete and toggle a provider model; each handler answers with
 * the model Id.
 */
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace NorsaTia.Application.Admin.Llm.Commands;
public class UpdateLlmProviderModelCommand : RequestCurrentUser, IRequest<string>
{
    public string Id { get; set; }
    required public string ModelName { get; set; }
    required public string Description { get; set; }
    public int? MaxInputToken { get; set; }
    public bool IsDisabled { get; set; }
    public string? Provider { get; set; }
    /// <summary>
    /// Defaults to an empty array, and the update handler assigns it directly, so omitting it
    /// clears the model's abilities.
    /// </summary>
    public string[] Abilities { get; set; } = Array.Empty<string>();
}	


public class DeleteLlmProviderModelCommand : RequestCurrentUser, IRequest<string>
{
    required public string Id { get; set; }
}	

public class UpdateLlmProviderModelStatusCommand : RequestCurrentUser, IRequest<string>
{
    required public string Id { get; set; }
    public bool IsDisabled { get; set; }
}
