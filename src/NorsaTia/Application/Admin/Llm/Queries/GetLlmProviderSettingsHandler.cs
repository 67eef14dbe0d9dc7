/*
 * Resolves which LLM provider and model a caller should use, and packs the provider's key,
 * endpoint, type and org id with an input-token limit into AIModelOptions. The three Handle
 * methods cover a config type, an app id and the default provider. They share private lookups in
 * which a deleted record raises NotFoundException and a disabled one raises PreconditionException.
 * LlmConfig rows hold the ids: for Llm_DefaultProvider the value is a provider id, and for the
 * default-model types it is a model record id. When no row exists, the code falls back to a
 * provider chosen by creation order and to fixed model names. Each helper opens its own connection
 * from _context.
 */
using System.Collections.Immutable;
using System.Data;

using Dapper.Smoothie;
using MediatR;
using Microsoft.Extensions.Localization;

using NorsaTia.Entities;
using NorsaTia.Database;
using NorsaTia.Infrastructure.Exceptions;

namespace NorsaTia.Application.Admin.Llm.Queries;

public class GetLlmProviderSettingsHandler :
    IRequestHandler<GetDefaultLlmProviderSettingsQuery, AIModelOptions>,
    IRequestHandler<GetLlmProviderSettingsByAppIdQuery, AIModelOptions>,
    IRequestHandler<GetDefaultLlmProviderQuery, LlmProviderInfo>
{
    IDbContext _context;
    private IStringLocalizer L;

    public GetLlmProviderSettingsHandler(IDbContext context, IStringLocalizer localizer)
    {
        _context = context;
        L = localizer;
    }

    /// <summary>
    /// With checkDefault true, a missing Llm_DefaultProvider row is an error rather than a cue to
    /// fall back.
    /// </summary>
    private async Task<LlmProviderInfo> GetDefaultProviderAsync(bool checkDefault = false)
    {
        using var conn = _context.GetConnection();

        var providers = await conn.DbSet<LlmProviderInfo>()
            .Where(l => l.IsDeleted == false)
            .OrderBy(l => l.CreatedOn)
            .QueryAsync();
        // This check runs before the config lookup, so an empty provider table throws even if a
        // default provider id is configured.
        if (!providers.Any())
        {
            throw new NotFoundException(L["No model provider found"]);
        }

        var def = await conn.DbSet<LlmConfig>()
            .Where("type=@Type", new { Type = LlmConfigType.Llm_DefaultProvider })
            .FirstOrDefaultAsync();

        if (def is null)
        {

            if (checkDefault)
            {
                throw new NotFoundException(L["Default provider not found"]);
            }

            // Picks the oldest enabled provider. For example, if A (disabled, oldest) and B
            // (enabled) exist, B is returned. If every provider is disabled, the oldest one is
            // returned, with no disabled check on this path.
            var provider = providers.FirstOrDefault(p => p.IsDisabled == false);
            return provider ?? providers.First();
        }

        // The configured provider id goes through GetProviderAsync, so a deleted or disabled
        // default provider throws instead of falling back.
        return await GetProviderAsync(def.Value);
    }

    public async Task<AIModelOptions> Handle(GetDefaultLlmProviderSettingsQuery request, CancellationToken cancellationToken)
    {
        using var conn = _context.GetConnection();

        var def = await conn.DbSet<LlmConfig>()
            .Where("type=@Type", new { Type = request.Type })
            .FirstOrDefaultAsync();

        if (def is null)
        {
            // Only the chat and embedding model types have a built-in fallback. Any other config
            // type with no row is reported as not found.
            if (request.Type == LlmConfigType.Llm_DefaultChatModel || request.Type == LlmConfigType.Llm_DefaultEmbeddingModel)
            {
                var provider = await GetDefaultProviderAsync();
                var model = request.Type == LlmConfigType.Llm_DefaultChatModel ? "gpt-4o-mini" : "text-embedding-ada-002";
                return new AIModelOptions
                {
                    Model = model,
                    Key = provider.Key!,
                    Provider = provider.Type,
                    Endpoint = provider.Endpoint,
                    OrgId = provider.OrgId,
                    MaxInputTokens = await GetMaxInputTokensAsync(model, provider.Id, request.Type == LlmConfigType.Llm_DefaultEmbeddingModel)
                };
            }

            throw new NotFoundException(L["Default model not found"]);
        }

        // def.Value is the model record's id. The model's Provider field then yields the provider
        // id, so both records must exist and be enabled.
        var modelInfo = await GetModelAsync(def.Value);
        var providerInfo = await GetProviderAsync(modelInfo.Provider);

        return new AIModelOptions
        {
            Model = modelInfo.ModelId,
            Key = providerInfo.Key!,
            Provider = providerInfo.Type,
            Endpoint = providerInfo.Endpoint,
            OrgId = providerInfo.OrgId,
            MaxInputTokens = await GetMaxInputTokensAsync(modelInfo.ModelId, providerInfo.Id, request.Type == LlmConfigType.Llm_DefaultEmbeddingModel)
        };
    }

    /// <summary>
    /// Looks up the token limit from the model row and defaults per kind. For example, a chat model
    /// whose row is missing or has MaxInputToken null or 0 gets 128000, and an embedding model gets
    /// 8191.
    /// </summary>
    private async Task<int> GetMaxInputTokensAsync(string model, string providerId, bool isEmbedding = false)
    {
        using var conn = _context.GetConnection();

        int defaultMaxToken = isEmbedding ? 8191 : 128000;

        var modelInfo = await GetModelAsync(providerId, model);
        return modelInfo is null || (modelInfo.MaxInputToken is null or <= 0) ? defaultMaxToken : modelInfo.MaxInputToken.Value;
    }
    /// <summary>
    /// Matches on provider and model name. An absent row returns null so the caller can use the
    /// default limit, but a row that exists and is deleted or disabled throws.
    /// </summary>
    private async Task<LlmProviderModelInfo> GetModelAsync(string providerId, string modelId)
    {
        using var conn = _context.GetConnection();

        var model = await conn.Where<LlmProviderModelInfo>(m => m.Provider == providerId && m.ModelId == modelId).FirstOrDefaultAsync();
        if (model is null) return null;

        if (model.IsDeleted)
            throw new NotFoundException(L["Model not found"]);

        if (model.IsDisabled)
            throw new PreconditionException(L["Model is disabled"]);

        return model;
    }
    /// <summary>
    /// Looks up by primary key. Unlike the overload above, an absent row is an error here.
    /// </summary>
    private async Task<LlmProviderModelInfo?> GetModelAsync(string id)
    {
        using var conn = _context.GetConnection();

        var model = await conn.GetAsync<LlmProviderModelInfo>(id);
        if (model is null)
            throw new NotFoundException(L["Model not found"]);

        if (model.IsDeleted)
            throw new NotFoundException(L["Model not found"]);

        if (model.IsDisabled)
            throw new PreconditionException(L["Model is disabled"]);

        return model;
    }
    private async Task<LlmProviderInfo> GetProviderAsync(string id)
    {
        using var conn = _context.GetConnection();

        var pr = await conn.GetAsync<LlmProviderInfo>(id);
        if (pr is null)
            throw new NotFoundException(L["Provider not found"]);

        if (pr.IsDeleted)
            throw new NotFoundException(L["Provider not found"]);

        if (pr.IsDisabled)
            throw new PreconditionException(L["Provider is disabled"]);

        return pr;
    }

    /// <summary>
    /// Settings come from the app record, with default-provider and model-name fallbacks. The app's
    /// model name is only checked against model rows through the token-limit lookup.
    /// </summary>
    public async Task<AIModelOptions> Handle(GetLlmProviderSettingsByAppIdQuery request, CancellationToken cancellationToken)
    {
        using var conn = _context.GetConnection();

        var app = await conn.GetAsync<AppInfo>(request.AppId);
        if (app is null)
            throw new NotFoundException(L["App not found"]);

        var providerId = app.Settings?.Provider;
        // A null Settings object or a blank provider id both take the default-provider branch.
        if (string.IsNullOrWhiteSpace(providerId))
        {
            var provider = await GetDefaultProviderAsync();
            var model = app.Settings?.Model ?? "gpt-4o-mini"; ;
            return new AIModelOptions
            {
                Model = app.Settings?.Model ?? "gpt-4o-mini",
                Key = provider.Key!,
                Provider = provider.Type,
                Endpoint = provider.Endpoint,
                OrgId = provider.OrgId,
                MaxInputTokens = await GetMaxInputTokensAsync(model, provider.Id)
            };
        }
        else
        {
            // An explicitly set provider must exist and be enabled. No fallback to the default
            // provider happens here.
            var providerInfo = await GetProviderAsync(providerId);
            return new AIModelOptions
            {
                Model = app.Settings?.Model ?? "gpt-4o-mini",
                Key = providerInfo.Key!,
                Provider = providerInfo.Type,
                Endpoint = providerInfo.Endpoint,
                OrgId = providerInfo.OrgId,
                MaxInputTokens = await GetMaxInputTokensAsync(app.Settings?.Model ?? "gpt-4o-mini", providerInfo.Id)
            };
        }
    }

    /// <summary>
    /// Delegates straight to the shared default-provider logic, passing through the strict flag.
    /// </summary>
    public Task<LlmProviderInfo> Handle(GetDefaultLlmProviderQuery request, CancellationToken cancellationToken)
    {
        return GetDefaultProviderAsync(request.CheckDefault);
    }
}
