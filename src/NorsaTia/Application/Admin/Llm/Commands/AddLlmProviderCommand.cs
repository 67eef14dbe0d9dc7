/*
 * Request carrying the fields for adding an LLM provider and returning a string; Name, Key,
 * Endpoint and Type must be set at construction.
 */
namespace NorsaTia.Application.Admin.Llm.Commands;

public class AddLlmProviderCommand : RequestCurrentUser, IRequest<string>
{
    public string Id { get; set; }
    public required string Name { get; set; }

    public required string Key { get; set; }

    public required string Endpoint { get; set; }

    public string OrgId { get; set; }

    public required string Type { get; set; }

    public string Description { get; set; }
}
