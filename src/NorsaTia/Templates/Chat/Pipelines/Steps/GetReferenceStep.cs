/*
 * A step in streamed message generation. When reference search is enabled, it reports progress
 * over the context channel, searches each configured knowledge-base index and stores every
 * partition text found in context.References. It then logs those texts as a message action and
 * passes control to the next step.
 */
using NorsaTia.Application.Memory.Services;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Pipelines;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Services;
using NorsaTia.Templates.Chat.Commands;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Templates.Chat.Pipelines.Steps;

/// <summary>
/// Searches the knowledge bases named in the context settings and keeps the texts found as the references.
/// </summary>
public class GetReferenceStep(ILogger<GetReferenceStep> logger, IMemoryService memoryService, ApplicationDbContext db, IDateTime time)
    : IPipelineStep<GenerateStreamMessageContext>, ITransientService
{
    public async Task InvokeAsync(GenerateStreamMessageContext context, Func<Task> next)
    {
        // Settings on the conversation, when there is one, replace the app's settings.
        var contextSettings = context.Conversation?.ContextSettings ?? context.App.ContextSettings;
        if (contextSettings.IsEnableReferenceSearch())
        {
            await context.Channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Action, "知识库检索中 ..."));
            var km = await memoryService.GetKernelMemoryAsync();
            // UserIntention, when set, is searched instead of the raw command content.
            var query = context.UserIntention ?? context.Command.Content!;
            var references = new List<string>();
            foreach (var key in contextSettings.Ids!)
            {
                // The index name joins the workspace id and the key with a dash: workspace "w1"
                // with key "kb2" gives "w1-kb2". MatchSimilarity and MatchLimit apply to each
                // index separately.
                var result = await km.SearchAsync(query, $"{context.App.WorkspaceId}-{key}",
                    minRelevance: contextSettings.MatchSimilarity, limit: contextSettings.MatchLimit);
                references.AddRange(result.Results.SelectMany(r => r.Partitions).Select(p => p.Text));
            }

            context.References = references.ToArray();
            await context.Channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Action, $"找到 {context.References.Length} 条引用"));
            await SaveMessageActionLogAsync(context);
        }

        // Runs whether or not reference search was enabled.
        await next();
    }

    private async Task SaveMessageActionLogAsync(GenerateStreamMessageContext context)
    {
        // A failed log save is only logged, so it does not stop the reply.
        try
        {
            db.Set<ChatMessageLog>().Add(new ChatMessageLog
            {
                Id = Guid.NewGuid().ToString("N"),
                MessageId = context.Command.RequestId,
                Action = ChatMessageActions.KB_REFERENCE,
                Data = new ChatMessageLogData
                {
                    ExtensionData = new Dictionary<string, object?> { ["references"] = context.References }
                },
                CreatedAt = time.Now
            });
            await db.SaveChangesAsync();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error while saving message action log");
        }
    }
}
