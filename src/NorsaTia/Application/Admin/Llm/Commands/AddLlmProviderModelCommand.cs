/*
 * Request for adding a model under a provider, returning a string; Abilities defaults to an empty
 * array and MaxInputToken may stay null.
 */
namespace NorsaTia.Application.Admin.Llm.Commands;

public class AddLlmProviderModelCommand : RequestCurrentUser, IRequest<string>
{
    public required string Provider { get; set; }

    public required string ModelId { get; set; }

    public required string ModelName { get; set; }

    public required string Description { get; set; }

    public string[] Abilities { get; set; } = [];

    public bool IsDisabled { get; set; }

    public int? MaxInputToken { get; set; }
}
