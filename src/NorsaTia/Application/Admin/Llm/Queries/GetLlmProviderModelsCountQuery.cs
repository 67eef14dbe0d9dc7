/*
 * Asks for an int using the same Provider, Q, IsDisabled and Abilities filters as
 * GetLlmProviderModelsQuery, but without paging.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Application.Workspaces.Queries;
using NorsaTia.Entities;
using MediatR;

namespace NorsaTia.Application.Admin.Llm.Queries;

public class GetLlmProviderModelsCountQuery : IRequest<int>, IGetLlmProviderModelsFilter
{
    public string? Provider { get; set; }
    public string? Q { get; set; }
    public bool? IsDisabled { get; set; }
    public string[]? Abilities { get; set; }
}
