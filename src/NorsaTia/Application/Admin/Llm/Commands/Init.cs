/*
 * Seeds the LLM provider, its models and the default-model config rows from the
 * LlmProviderSettings configuration section, optionally wiping existing rows first. Handle
 * validates the bound LlmSettings, then calls InitLlmProvider, InitLlmModels and InitDefaultModel
 * in that order, because each later step needs the entities the earlier one returns. Provider and
 * model rows are saved as soon as they are created. Config rows are only queued and are persisted
 * by the final save in Handle, after which a DefaultLlmSettingsChangedEvent is published.
 */
using NorsaTia.Application.Admin.Llm.EventHandlers;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Models;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;
using System.ComponentModel.DataAnnotations;

namespace NorsaTia.Application.Admin.Llm.Commands;

public class InitLlmModelSettingsHandler : IRequestHandler<InitLlmModelSettingsCommand, (bool isSuccess, string message)>
{
    private readonly ApplicationDbContext _context;
    private readonly IStringLocalizer _localizer;
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;
    private readonly IPublisher _sender;

    public InitLlmModelSettingsHandler(ApplicationDbContext context, IStringLocalizer localizer, IConfiguration configuration, ILogger<InitLlmModelSettingsHandler> logger, IPublisher sender)
    {
        _context = context;
        _localizer = localizer;
        _configuration = configuration;
        _logger = logger;
        _sender = sender;
    }

    /// <summary>
    /// Returns (true, message) when seeding succeeds or when rows already exist, and (false,
    /// message) when validation fails or the section is absent.
    /// </summary>
    public async Task<(bool isSuccess, string message)> Handle(InitLlmModelSettingsCommand request, CancellationToken cancellationToken)
    {
        // Clear removes the five default config types plus all non-deleted models and providers,
        // and saves that before reseeding, so the checks below see the emptied tables.
        if (request.Clear)
        {
            _context.LlmConfigs.RemoveRange(_context.LlmConfigs.Where(x => x.Type == LlmConfigType.Llm_DefaultProvider));
            _context.LlmConfigs.RemoveRange(_context.LlmConfigs.Where(x => x.Type == LlmConfigType.Llm_DefaultChatModel));
            _context.LlmConfigs.RemoveRange(_context.LlmConfigs.Where(x => x.Type == LlmConfigType.Llm_DefaultEmbeddingModel));
            _context.LlmConfigs.RemoveRange(_context.LlmConfigs.Where(x => x.Type == LlmConfigType.Llm_DefaultTtsModel));
            _context.LlmConfigs.RemoveRange(_context.LlmConfigs.Where(x => x.Type == LlmConfigType.Llm_DefaultSttModel));
            _context.LlmProviderModels.RemoveRange(_context.LlmProviderModels.Where(x => x.IsDeleted == false));
            _context.LlmProviders.RemoveRange(_context.LlmProviders.Where(x => x.IsDeleted == false));
            await _context.SaveChangesAsync(cancellationToken);
        }

        // Without Clear, any provider row, deleted or not, ends the call as a success with nothing
        // changed, so repeated runs do not duplicate data.
        if (!request.Clear && _context.LlmProviders.Any())
            return (true, _localizer["Llm provider settings already initialized"]);

        // Get yields null when the section is missing, which falls through to the "No settings
        // found" result.
        var settings = _configuration.GetSection("LlmProviderSettings").Get<LlmSettings>();
        if (settings is not null)
        {
            var (isValid, message) = settings.IsValid();
            if (!isValid)
            {
                // IsValid always supplies a non-null message on this failing path.
                _logger.LogError(_localizer[message]);
                return (false, message);
            }

            var provider = await InitLlmProvider(settings, cancellationToken);
            var models = await InitLlmModels(settings, provider, cancellationToken);
            // Chat and embedding defaults are always non-null here because IsValid rejected
            // blanks, while TTS and STT stay optional.
            if (settings.DefaultChatModel is not null)
                await InitDefaultModel(settings, settings.DefaultChatModel, LlmConfigType.Llm_DefaultChatModel, models, cancellationToken);
            if (settings.DefaultEmbeddingModel is not null)
                await InitDefaultModel(settings, settings.DefaultEmbeddingModel, LlmConfigType.Llm_DefaultEmbeddingModel, models, cancellationToken);
            if (settings.DefaultTtsModel is not null)
                await InitDefaultModel(settings, settings.DefaultTtsModel, LlmConfigType.Llm_DefaultTtsModel, models, cancellationToken);
            if (settings.DefaultSttModel is not null)
                await InitDefaultModel(settings, settings.DefaultSttModel, LlmConfigType.Llm_DefaultSttModel, models, cancellationToken);

            await _context.SaveChangesAsync(cancellationToken);

            // Published only after the final save, so handlers run after the config rows are
            // written.
            await _sender.Publish(new DefaultLlmSettingsChangedEvent(), cancellationToken);

            return (true, _localizer["Llm provider settings initialized successfully"]);
        }

        return (false, _localizer["No settings found"]);
    }

    /// <summary>
    /// Id, Type and Name all take the same value: settings.Provider, else the first model's
    /// Provider, else the literal fallback. For example, with Provider unset and the first model's
    /// Provider "openai", all three become "openai".
    /// </summary>
    private async Task<LlmProviderInfo> InitLlmProvider(LlmSettings settings, CancellationToken cancellationToken)
    {
        var provider = new LlmProviderInfo
        {
            Id = settings.Provider ?? settings.Models?.FirstOrDefault()?.Provider ?? "dathor",
            Type = settings.Provider ?? settings.Models?.FirstOrDefault()?.Provider ?? "dathor",
            Name = settings.Provider ?? settings.Models?.FirstOrDefault()?.Provider ?? "dathor",

            Key = settings.Key,
            Endpoint = settings.Endpoint,
            OrgId = settings.OrgId,
            IsDisabled = false,
            IsDeleted = false,
            CreatedOn = DateTime.UtcNow,
            CreatedBy = "system-admin"
        };
        _context.LlmProviders.Add(provider);
        // The provider is saved at once, but its default-provider config row is only queued here
        // and is written by Handle's final save.
        await _context.SaveChangesAsync(cancellationToken);
        await _context.LlmConfigs.AddAsync(new LlmConfig { Type = LlmConfigType.Llm_DefaultProvider, Value = provider.Id, CreatedOn = DateTime.UtcNow, CreatedBy = "system-admin" }, cancellationToken);

        return provider;
    }

    private async Task<List<LlmProviderModelInfo>> InitLlmModels(LlmSettings settings, LlmProviderInfo provider, CancellationToken cancellationToken)
    {
        // Existing non-deleted models are reused as they are and no configured models are added.
        // After Clear none remain, so the configured list is inserted.
        if (_context.LlmProviderModels.Any(x => x.IsDeleted == false))
            return _context.LlmProviderModels.Where(x => x.IsDeleted == false).ToList();

        // Each model gets a fresh GUID as Id, separate from its configured ModelId, and is linked
        // to the provider through provider.Id.
        var models = settings.Models?.Select(x => new LlmProviderModelInfo
        {
            Id = Guid.NewGuid().ToString(),
            Provider = provider.Id,
            ModelId = x.ModelId,
            ModelName = x.ModelName,
            Abilities = x.Abilities,
            IsDisabled = false,
            IsDeleted = false,
            CreatedOn = DateTime.UtcNow,
            CreatedBy = "system-admin"
        }).ToList();

        _context.LlmProviderModels.AddRange(models);
        await _context.SaveChangesAsync(cancellationToken);

        return models;
    }

    private async Task InitDefaultModel(LlmSettings settings, string defaultModelId, LlmConfigType type, List<LlmProviderModelInfo> models, CancellationToken cancellationToken)
    {
        // Matches on the configured ModelId but stores the generated Id as the config value. If no
        // model matches, no config row is added and no error is raised.
        var defaultModel = models.FirstOrDefault(x => x.ModelId == defaultModelId);
        if (defaultModel is not null)
            await _context.LlmConfigs.AddAsync(new LlmConfig { Type = type, Value = defaultModel.Id, CreatedOn = DateTime.UtcNow, CreatedBy = "system-admin" }, cancellationToken);
    }
}


public record LlmSettings
{
    public string? Endpoint { get; set; }
    public string? Key { get; set; }
    public string? OrgId { get; set; }

    public string? Provider { get; set; }
    public string? DefaultChatModel { get; set; }
    public string? DefaultEmbeddingModel { get; set; }
    public string? DefaultTtsModel { get; set; }
    public string? DefaultSttModel { get; set; }

    public List<LlmProviderModel>? Models { get; set; }

    /// <summary>
    /// Checks run in order and the first failure is returned: endpoint and key, then chat and
    /// embedding defaults, then a non-empty model list whose entries each have Provider, ModelId
    /// and ModelName.
    /// </summary>
    public (bool isValid, string? message) IsValid()
    {
        if (string.IsNullOrWhiteSpace(Endpoint) || string.IsNullOrWhiteSpace(Key))
            return (false, "LlmProviderSettings is not configured");

        if (string.IsNullOrWhiteSpace(DefaultChatModel) || string.IsNullOrWhiteSpace(DefaultEmbeddingModel))
            return (false, "DefaultChatModel or DefaultEmbeddingModel is not configured");

        if (Models == null || Models.Count == 0 || Models.Any(x => string.IsNullOrWhiteSpace(x.Provider) || string.IsNullOrWhiteSpace(x.ModelId) || string.IsNullOrWhiteSpace(x.ModelName)))
            return (false, "Models is not configured");

        return (true, null);
    }
}
