/*
 * Asks for a page of LlmProviderModelInfo filtered by Provider, Q, IsDisabled and Abilities. A
 * null filter is left unset, and Page and Limit default to 1 and 10 when the caller omits them.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Application.Workspaces.Queries;
using NorsaTia.Entities;
using NorsaTia.Services;
using MediatR;

namespace NorsaTia.Application.Admin.Llm.Queries;

public class GetLlmProviderModelsQuery : IRequest<IEnumerable<LlmProviderModelInfo>>, IGetLlmProviderModelsFilter, IPageFilter
{
    public string? Provider { get; set; }
    public string? Q { get; set; }
    public bool? IsDisabled { get; set; }
    public string[]? Abilities { get; set; }
    public int Page { get; set; } = 1;
    public int Limit { get; set; } = 10;
}
