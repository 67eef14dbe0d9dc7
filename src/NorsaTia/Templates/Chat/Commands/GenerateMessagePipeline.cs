/*
 * Runs the final chat-generation stage: it builds OpenAI execution settings from the
 * conversation's settings, then the app's, then fixed defaults, assembles a Semantic Kernel chat
 * history from the system message, stored prompt/answer pairs and the current prompt, and streams
 * the model's output into the context's channel. Status goes out as Action messages, content
 * chunks are forwarded as they arrive, and a Message carrying "stop" ends the stream. Input tokens
 * for the assembled history are then added to the context's token usage.
 */
using NorsaTia.Data;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Pipelines;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Models;
using NorsaTia.Services;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;

namespace NorsaTia.Templates.Chat.Commands;

public class GenerateMessagePipeline(IServiceProvider serviceProvider)
    : Pipeline<GenerateStreamMessageContext>(serviceProvider), ITransientService
{
    protected override async Task ExecuteCoreAsync(GenerateStreamMessageContext context)
    {
        var conversation = context.Conversation;
        var app = context.App;
        var modelOptions = context.AIModelOptions;
        var sp = ServiceProvider;
        var channel = context.Channel;
        // A null history is treated as empty, so only the system message (if any) and the current
        // prompt are sent.
        var historyMessages = context.HistoryMessages ?? new List<ChatMessage>();
        var userPrompt = context.Prompt;

        // Conversation settings replace app settings as a whole object, not field by field; both
        // branches let the kernel auto-invoke functions.
        var settings = conversation?.Settings ?? app.Settings;
        OpenAIPromptExecutionSettings promptExecutionSettings;
        if (settings != null)
        {
            promptExecutionSettings = new OpenAIPromptExecutionSettings
            {
                Temperature = settings.Temperature,
                TopP = settings.TopP,
                FrequencyPenalty = settings.FrequencyPenalty,
                PresencePenalty = settings.PresencePenalty,
                FunctionChoiceBehavior = FunctionChoiceBehavior.Auto(autoInvoke: true)
            };
        }
        else
        {
            promptExecutionSettings = new OpenAIPromptExecutionSettings
            {
                Temperature = 0.8,
                TopP = 1,
                FrequencyPenalty = 0,
                PresencePenalty = 0.6,
                FunctionChoiceBehavior = FunctionChoiceBehavior.Auto(autoInvoke: true)
            };
            settings = new AiAppSettings
            {
                Provider = "openai"
            };
        }

        var aiChat = new AIChat(modelOptions.Provider, modelOptions, sp, context.Command.RequestId, channel, context.Secrets);

        await channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Action, "正在思考 ..."));

        var chatHistory = new ChatHistory();
        if (conversation?.SystemMessage is {} systemMessage)
        {
            chatHistory.AddSystemMessage(systemMessage);
        }

        // Each stored message becomes a user turn then an assistant turn; blank sides are skipped,
        // so an unanswered prompt can leave consecutive user turns.
        foreach (var historyMessage in historyMessages)
        {
            if (historyMessage.Prompt.IsNotNullAndWhiteSpace())
            {
                await FillUserChatHistoryAsync(chatHistory, historyMessage.Prompt, historyMessage.PromptImageUrls);
            }

            if (historyMessage.Content.IsNotNullAndWhiteSpace())
            {
                chatHistory.AddAssistantMessage(historyMessage.Content);
            }
        }

        // A non-null context Prompt replaces the raw command content as the last user turn; images
        // always come from the command.
        await FillUserChatHistoryAsync(chatHistory, userPrompt ?? context.Command.Content, context.Command.ImageUrls);

        var pluginSettings = conversation?.PluginSettings ?? app.PluginSettings;
        var results = aiChat.GetResultStreamAsync(chatHistory, promptExecutionSettings, pluginSettings);
        var isOutputting = false;
        await foreach (var model in results)
        {
            if (model.Type == StreamMessageType.Action)
            {
                await channel.Writer.WriteAsync(model);
                continue;
            }

            if (model.Content is not null)
            {
                await channel.Writer.WriteAsync(model);

                // Only the first content chunk triggers an empty Action, e.g. three chunks go out
                // as chunk, empty Action, chunk, chunk.
                if (isOutputting == false)
                {
                    await channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Action, string.Empty));
                    isOutputting = true;
                }
            }
        }

        await channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Message, null, "stop"));
        // Counts only the assembled history, with a fixed gpt-3.5-turbo tokenizer name whatever
        // model is configured; output tokens are not added here.
        var tokenCount = chatHistory.GetTokenCount("gpt-3.5-turbo");
        context.TokenUsage.Input += tokenCount;
    }

    /// <summary>
    /// Adds one user turn: plain text without images, otherwise text first followed by each image
    /// that resolved. Database and file reads run synchronously and the returned Task is already
    /// completed.
    /// </summary>
    private Task FillUserChatHistoryAsync(ChatHistory chatHistory, string userPrompt, IReadOnlyCollection<string>? userImageUrls)
    {
        var db = ServiceProvider.GetRequiredService<ApplicationDbContext>();
        if (userImageUrls is { Count: >0 })
        {
            var imageContents = userImageUrls.Select(x =>
            {
                if (x.StartsWith("/api/storage/files/"))
                {
                    // The file ID is the last path segment, e.g. "/api/storage/files/abc123" gives
                    // "abc123".
                    var fileId = x.Split('/').Last();
                    var file = db.Files.AsNoTracking().FirstOrDefault(x => x.Id == fileId);
                    if (file is not null)
                    {
                        return new ImageContent(File.ReadAllBytes(file.FilePath),file.ContentType!);
                    }

                    // OfType below drops nulls, so a missing file leaves the image out instead of
                    // failing the request.
                    return null; // the stored file is gone
                }

                // Any other URL must be absolute; new Uri throws UriFormatException for a relative
                // one.
                return new ImageContent(new Uri(x));
            }).OfType<ImageContent>().ToArray();
            var contentItems = new ChatMessageContentItemCollection
            {
                    new TextContent(userPrompt)
            };
            contentItems.AddRange(imageContents);
            chatHistory.AddUserMessage(contentItems);
        }
        else
        {
            chatHistory.AddUserMessage(userPrompt);
        }
        return Task.CompletedTask;
    }
}
