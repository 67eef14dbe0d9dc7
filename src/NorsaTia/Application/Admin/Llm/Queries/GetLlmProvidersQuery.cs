/*
 * Defines the filter inputs for listing LLM providers and counting them. The list query adds
 * paging, which defaults to page 1 with 10 items. The count query shares the same filter fields,
 * so a total can be computed for the same criteria.
 */
using MediatR;

using NorsaTia.Models;
using NorsaTia.Services;

namespace NorsaTia.Application.Admin.Llm.Queries;

public class GetLlmProvidersQuery : IRequest<IEnumerable<LlmProviderInfoModel>>, IGetLlmProvidersFilter, IPageFilter
{
    public string? Provider { get; set; }
    public string? Q { get; set; }

    public bool? IsDisabled { get; set; }
    public string? Type { get; set; }

    public int Page { get; set; } = 1;
    public int Limit { get; set; } = 10;
}

public class GetLlmProvidersCountQuery : IRequest<int>, IGetLlmProvidersFilter
{
    public string? Provider { get; set; }
    public string? Q { get; set; }

    public bool? IsDisabled { get; set; }
    public string? Type { get; set; }
}
