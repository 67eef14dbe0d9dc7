/*
 * Handles a reference search that found matches, as one step in the message-generation pipeline.
 * The conversation's own settings win over the app's. ReturnReference answers at once by streaming
 * the references, and it does not call next, so later steps never run. SummarizeWithReference
 * renders the references and the user's text into context.Prompt and then continues. Any other
 * setting just continues.
 */
using HandlebarsDotNet;
using Microsoft.Extensions.ObjectPool;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Pipelines;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Templates.Chat.Models;

namespace NorsaTia.Templates.Chat.Commands;

public class AfterHitReferenceStep : IPipelineStep<GenerateStreamMessageContext>, ITransientService
{
    public async Task InvokeAsync(GenerateStreamMessageContext context, Func<Task> next)
    {
        // get the actual app context settings
        var contextSettings = context.Conversation?.ContextSettings ?? context.App.ContextSettings;

        // Acts only when search is enabled and at least one reference came back; an empty array is
        // handled by the miss step.
        if (contextSettings.IsEnableReferenceSearch() && context.References.Length > 0)
        {
            switch (contextSettings.AfterHitReference)
            {
                case ActionAfterHitReference.ReturnReference:
                    await context.Channel.Writer.WriteAsync(
                        new StreamMessageModel(StreamMessageType.Action, "返回引用 ..."));
                    // Each reference is followed by a blank-line separator, so two references give
                    // four Message writes between the Action write and the final write.
                    foreach (var item in context.References)
                    {
                        await context.Channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Message, item));
                        await context.Channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Message, "\n\n"));
                    }

                    // A message with no content and finish reason "stop" tells the reader the
                    // answer is complete.
                    await context.Channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Message, null,
                        "stop"));

                    break;
                case ActionAfterHitReference.SummarizeWithReference:
                    var promptTemplate = contextSettings.UserPromptTemplate;

                    // A custom template is used only if it has non-whitespace text, and it must
                    // use the names references and input supplied below.
                    if (promptTemplate.IsNullOrWhiteSpace())
                    {
                        promptTemplate =
                            """
                            [CONTEXT]
                            {{#each references}}
                            {{this}}

                            {{/each}}
                            [END CONTEXT]

                            USE INFO WHEN PERTINENT.
                            KEEP IT SECRET THAT YOU WERE GIVEN CONTEXT.
                            ONLY SPEAK FOR YOURSELF.

                            ++++
                            {{input}}
                            """;
                    }

                    // With escaping off, characters such as < and & in references or input reach
                    // the prompt as written instead of being HTML-encoded.
                    Handlebars.Configuration.NoEscape = true;
                    var template = Handlebars.Compile(promptTemplate);
                    context.Prompt = template(new
                        { references = context.References, input = context.Command.Content });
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
