/*
 * Declares five request types, one per default setting (provider, chat, embedding, TTS and STT
 * model), each carrying the Id to make the default and, through RequestCurrentUser, the caller.
 */
using NorsaTia.Application.Admin.Llm.EventHandlers;
using NorsaTia.Data;
using NorsaTia.Entities;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Application.Admin.Llm.Commands;

public class SetDefaultLlmProviderCommand : RequestCurrentUser, IRequest
{
    /// <summary>
    /// Id is required, so none of these commands can be created without it.
    /// </summary>
    public required string Id { get; set; }
}


public class SetDefaultLlmChatModelCommand : RequestCurrentUser, IRequest
{
    public required string Id { get; set; }
}


public class SetDefaultLlmEmbeddingModelCommand : RequestCurrentUser, IRequest
{
    public required string Id { get; set; }
}


public class SetDefaultLlmTtsModelCommand : RequestCurrentUser, IRequest
{
    public required string Id { get; set; }
}


public class SetDefaultLlmSttModelCommand : RequestCurrentUser, IRequest
{
    public required string Id { get; set; }
}
