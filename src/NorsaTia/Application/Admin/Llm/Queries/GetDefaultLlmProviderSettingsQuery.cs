/*
 * Defines the MediatR request types for looking up LLM settings by config type or app id, and for
 * fetching the default provider, with an optional strict check.
 */
using MediatR;

using NorsaTia.Entities;

namespace NorsaTia.Application.Admin.Llm.Queries;

public class GetDefaultLlmProviderSettingsQuery(LlmConfigType type) : IRequest<AIModelOptions>
{
    public LlmConfigType Type { get; set; } = type;
}

public class GetDefaultLlmProviderQuery : IRequest<LlmProviderInfo>
{
    public bool CheckDefault { get; set; }
}

public class GetLlmProviderSettingsByAppIdQuery(string appId) : IRequest<AIModelOptions>
{
    public string AppId { get; set; } = appId;
}
