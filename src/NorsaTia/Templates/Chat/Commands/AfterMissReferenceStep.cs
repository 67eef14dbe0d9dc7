/*
 * Handles an enabled reference search that returned nothing, in the same pipeline as the hit step,
 * so at most one of the two acts on a request. ReturnNull streams a fallback answer with a stop
 * marker and ends the pipeline there. AskAI sends the user's raw text on without any reference
 * template.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.ObjectPool;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Pipelines;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Templates.Chat.Models;

namespace NorsaTia.Templates.Chat.Commands;

public class AfterMissReferenceStep(IStringLocalizer localizer) : IPipelineStep<GenerateStreamMessageContext>, ITransientService
{
    public async Task InvokeAsync(GenerateStreamMessageContext context, Func<Task> next)
    {
        // get the actual app context settings
        var contextSettings = context.Conversation?.ContextSettings ?? context.App.ContextSettings;

        if (contextSettings.IsEnableReferenceSearch() && context.References.Length == 0)
        {
            switch (contextSettings.AfterMissReference)
            {
                case ActionAfterMissReference.ReturnNull:
                    // A configured message is used only if it has non-whitespace text; otherwise
                    // the localized default sentence is sent.
                    var noReferenceMessage = contextSettings.UserNoReferenceMessage.IsNotNullAndWhiteSpace() ? contextSettings.UserNoReferenceMessage : localizer["I'm sorry, I can't find any reference."];
                    await context.Channel.Writer.WriteAsync(
                        new StreamMessageModel(StreamMessageType.Action, "返回空引用 ..."));
                    // The answer text and the "stop" finish reason travel in one write, after the
                    // Action notice.
                    await context.Channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Message,
                        noReferenceMessage!,
                        "stop"));
                    break;
                case ActionAfterMissReference.AskAI:
                    // The prompt is the user's content unchanged, because there are no references
                    // to wrap around it.
                    context.Prompt = context.Command.Content;
                    await next();
                    break;
                default:
                    await next();
                    break;
            }
        }
        else
        {
            await next();
        }
    }
}
