/*
 * Serves paged lists and counts of provider models through Dapper.Smoothie on the Entity Framework
 * context's connection, and both handlers share one filter extension so a page and its total apply
 * the same conditions. After loading a page, the list handler loads the non-deleted default
 * configs and providers once, then sets each row's default flags and provider name in memory.
 */
using Dapper.Smoothie;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Models;

using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Admin.Llm.Queries.Handlers;

public class GetLlmProviderModelsQueryHandler
    (
    ApplicationDbContext context
    ) : IRequestHandler<GetLlmProviderModelsQuery, IEnumerable<LlmProviderModelInfo>>,
    IRequestHandler<GetLlmProviderModelsCountQuery, int>
{
    public async Task<IEnumerable<LlmProviderModelInfo>> Handle(GetLlmProviderModelsQuery request, CancellationToken cancellationToken)
    {
        var conn = context.Database.GetDbConnection();
        // Rows map to LlmProviderModelInfoModel, which holds the default flags and provider name
        // that are filled in below.
        var result = await conn.DbSet<LlmProviderModelInfo>()
            .Query(request)
            .OrderBy(x => x.CreatedOn)
            .Paged(request)
            .OrderBy(x => x.Provider).OrderBy(x => x.ModelId)
            .QueryAsync<LlmProviderModelInfoModel>();

        // Config types are cast to integers and bound as one array for the type=ANY(@Types) test,
        // so a single query loads all default settings.
        var types = new[] {
            LlmConfigType.Llm_DefaultChatModel,
            LlmConfigType.Llm_DefaultEmbeddingModel,
            LlmConfigType.Llm_DefaultTtsModel,
            LlmConfigType.Llm_DefaultSttModel,
            LlmConfigType.Llm_DefaultProvider
        }.Select(x => (int)x).ToArray();

        var llmConfigs = await conn.DbSet<LlmConfig>()
            .Where(x => x.IsDeleted == false)
            .And("type=ANY(@Types)", new { Types = types })
            .QueryAsync();

        var providers = await conn.DbSet<LlmProviderInfo>()
            .Where(x => x.IsDeleted == false)
            .QueryAsync();

        foreach (var m in result)
        {
            // A model is a default when a config of that type stores its Id as the value; several
            // flags can be true at once, e.g. one model as both default chat and default embedding
            // model.
            m.IsDefaultChat = IsDefault(llmConfigs, m.Id, LlmConfigType.Llm_DefaultChatModel);
            m.IsDefaultEmbedding = IsDefault(llmConfigs, m.Id, LlmConfigType.Llm_DefaultEmbeddingModel);
            m.IsDefaultTts = IsDefault(llmConfigs, m.Id, LlmConfigType.Llm_DefaultTtsModel);
            m.IsDefaultStt = IsDefault(llmConfigs, m.Id, LlmConfigType.Llm_DefaultSttModel);
            m.ProviderName = GetProviderName(providers, m.Provider);
        }
        return result;
    }

    private bool IsDefault(IEnumerable<LlmConfig> configs, string model, LlmConfigType type)
    {
        return configs.Any(x => x.Type == type && x.Value == model);
    }

    /// <summary>
    /// Falls back to the raw provider key when no non-deleted provider has that Id, e.g. a model
    /// under a deleted provider "p1" shows "p1".
    /// </summary>
    private string GetProviderName(IEnumerable<LlmProviderInfo> providers, string provider)
    {
        return providers.FirstOrDefault(x => x.Id == provider)?.Name ?? provider;
    }

    public async Task<int> Handle(GetLlmProviderModelsCountQuery request, CancellationToken cancellationToken)
    {
        var conn = context.Database.GetDbConnection();
        return await conn.DbSet<LlmProviderModelInfo>().Query(request).CountAsync();
    }
}

public static class GetLlmProviderModelsQueryExtensions
{
    public static Dapper.Smoothie.DbSet<LlmProviderModelInfo> Query(this Dapper.Smoothie.DbSet<LlmProviderModelInfo> query, IGetLlmProviderModelsFilter filter)
    {
        query = query.Where(x => x.IsDeleted == false);
        if (!string.IsNullOrEmpty(filter.Provider))
        {
            query = query.And(x => x.Provider == filter.Provider);
        }
        if (!string.IsNullOrEmpty(filter.Q))
        {
            // Substring match: Q "gpt" becomes "%gpt%" and matches model names or ids containing
            // it.
            query = query.And("model_name like @Q or model_id like @Q", new { Q = $"%{filter.Q}%" });
        }
        if (filter.IsDisabled != null)
        {
            query = query.And(x => x.IsDisabled == filter.IsDisabled);
        }
        if (filter.Abilities != null && filter.Abilities.Any())
        {
            // PostgreSQL array containment: a model matches only if its abilities include every
            // requested one, e.g. [chat, vision] matches [chat, vision, tools] but not [chat].
            query = query.And("abilities @> @Abilities", new { filter.Abilities });
        }
        return query;
    }
}
