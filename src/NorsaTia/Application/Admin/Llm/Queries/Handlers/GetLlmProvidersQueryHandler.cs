/*
 * Serves paged lists and counts of LLM providers, with one filter extension shared between them so
 * the totals match the listed rows. The list handler reads one non-deleted default-provider config
 * and the provider options built with the string localizer, then marks the default provider and
 * sets a display type name on each row.
 */
using Dapper.Smoothie;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Admin.Llm.Queries.Handlers;

public class GetLlmProvidersQueryHandler
    (
    ApplicationDbContext context,
    IStringLocalizer localizer
    ) : IRequestHandler<GetLlmProvidersQuery, IEnumerable<LlmProviderInfoModel>>,
    IRequestHandler<GetLlmProvidersCountQuery, int>
{
    public async Task<IEnumerable<LlmProviderInfoModel>> Handle(GetLlmProvidersQuery request, CancellationToken cancellationToken)
    {
        var conn = context.Database.GetDbConnection();
        var result = await conn.DbSet<LlmProviderInfo>()
            .Query(request)
            .OrderBy(x => x.CreatedOn)
            .Paged(request)
            .OrderBy(x => x.Name)
            .QueryAsync<LlmProviderInfoModel>();

        // Only the first matching config is read, and its Value is compared with each provider Id.
        var defaultConfig = await conn.DbSet<LlmConfig>()
            .Where(x => x.IsDeleted == false)
            .And(c => c.Type == LlmConfigType.Llm_DefaultProvider)
            .FirstOrDefaultAsync();

        var options = LlmModelOptions.GetDefault(localizer);

        // ToDictionary throws on a repeated Key, so option keys must be unique.
        var providerTypeNames = options.Providers.ToDictionary(x => x.Key, x => x.Name);

        foreach (var m in result)
        {
            m.IsDefault = IsDefault(defaultConfig, m.Id);
            // Unknown types fall back to the stored type string, e.g. a Type absent from the
            // options displays as itself.
            m.TypeName = providerTypeNames.ContainsKey(m.Type) ? providerTypeNames[m.Type] : m.Type;
        }
        return result;
    }

    /// <summary>
    /// With no default config, config?.Value is null, so a provider with a non-null Id is not
    /// marked default.
    /// </summary>
    private bool IsDefault(LlmConfig config, string providerId)
    {
        return config?.Value == providerId;
    }

    public async Task<int> Handle(GetLlmProvidersCountQuery request, CancellationToken cancellationToken)
    {
        var conn = context.Database.GetDbConnection();
        return await conn.DbSet<LlmProviderInfo>().Query(request).CountAsync();
    }
}

public static class GetLlmProvidersQueryExtensions
{
    public static Dapper.Smoothie.DbSet<LlmProviderInfo> Query(this Dapper.Smoothie.DbSet<LlmProviderInfo> query, IGetLlmProvidersFilter filter)
    {
        query = query.Where(x => x.IsDeleted == false);
        if (!string.IsNullOrEmpty(filter.Type))
        {
            query = query.And(x => x.Type == filter.Type);
        }
        if (!string.IsNullOrEmpty(filter.Q))
        {
            // Matches Q as a substring of the name or the description.
            query = query.And("name like @Q or description like @Q", new { Q = $"%{filter.Q}%" });
        }
        if (filter.IsDisabled != null)
        {
            query = query.And(x => x.IsDisabled == filter.IsDisabled);
        }
        return query;
    }
}
