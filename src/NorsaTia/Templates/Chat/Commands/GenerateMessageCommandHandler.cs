/*
 * Streams a chat reply for one app conversation. The handler first loads the optional user, the
 * app, its LLM settings, merged secrets, the conversation and recent history. It then runs a
 * four-step pipeline on a background task, and that task writes StreamMessageModel items into a
 * channel. The caller's enumeration reads the channel and yields each item as it arrives, while
 * collecting the text of Message items. When the channel finishes, a non-empty reply gets its
 * output tokens counted and is saved as a ChatMessage.
 */
using NorsaTia.Application.Admin.Llm.Queries;
using NorsaTia.Data;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.EntityFrameworkCore;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Entities;
using NorsaTia.Services;
using MediatR;
using Microsoft.SemanticKernel.Plugins.OpenApi;
using Microsoft.AspNetCore.Http;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;
using NorsaTia.Extensions;
using System.Threading.Channels;
using System.Threading.Tasks;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Templates.Chat.Pipelines.Steps;
using NorsaTia.Infrastructure.Identity;

namespace NorsaTia.Templates.Chat.Commands
{
    public class GenerateMessageCommandHandler : IRequestHandler<GenerateMessageCommand, string>,
        IStreamRequestHandler<GenerateStreamMessageCommand, StreamMessageModel>
    {
        private ApplicationDbContext _db;
        private IDateTime _time;
        private ILogger<GenerateMessageCommandHandler> _logger;
        private ISender _sender;
        private GenerateMessagePipeline _pipeline;
        public GenerateMessageCommandHandler(ApplicationDbContext db
            , IDateTime time
            , ILogger<GenerateMessageCommandHandler> logger
            , ISender sender
            , GenerateMessagePipeline pipeline)
        {
            _db = db;
            _time = time;
            _logger = logger;
            _sender = sender;
            _pipeline = pipeline;
        }
        public Task<string> Handle(GenerateMessageCommand request, CancellationToken cancellationToken)
        {
            // Only the streaming command is handled, so sending the plain GenerateMessageCommand
            // to this handler fails at once.
            throw new NotSupportedException();
        }
        public async IAsyncEnumerable<StreamMessageModel> Handle(GenerateStreamMessageCommand request,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The channel is unbounded, so pipeline writes never wait for the reader. The read
            // loop further down is the only consumer.
            var channel = Channel.CreateUnbounded<StreamMessageModel>();

            ApplicationUser? currentUser = null;

            if (request.CurrentUserId.IsNotNullAndWhiteSpace())
            {
                // When no user id is given, currentUser stays null, and the saved message gets a
                // null UserId and UserName.
                currentUser = await _db.Users.FindAsync(new object[] { request.CurrentUserId }, cancellationToken);
            }

            var app = await _db.Apps.AsNoTracking().FirstOrDefaultAsync(w => w.Id == request.AppId, cancellationToken);

            // These checks throw before anything is streamed, so the caller gets an exception
            // rather than an Error item.
            if (app == null) { throw new PreconditionException("app not found"); }

            if (app.Settings == null) { throw new PreconditionException("app settings not found"); }

            var llmSettings = await _sender.Send(new GetLlmProviderSettingsByAppIdQuery(app.Id));

            var secrets = await GetSecrets(request);

            var context = new GenerateStreamMessageContext(request, app, channel, secrets)
            {
                AIModelOptions = llmSettings,
                Conversation = await _db.Set<ChatConversation>().AsNoTracking().FirstOrDefaultAsync(w => w.Id == request.ConversationId, cancellationToken),
            };

            // Each row holds both the prompt and the reply, so taking HistoryMessagePairCount rows
            // gives that many exchanges. For example, with a count of 3 and 10 stored rows, the
            // three newest are fetched, and the next statement puts them back in oldest-first
            // order.
            var historyMessages = await _db.Set<ChatMessage>().AsNoTracking()
                .Where(x => x.ConversationId == request.ConversationId)
                .Where(x => x.IsDeleted == false)
                .OrderByDescending(x => x.CreatedOn)
                .Take(app.Settings.HistoryMessagePairCount)
                .ToListAsync(cancellationToken);

            context.HistoryMessages = historyMessages.OrderBy(x => x.CreatedOn).ToList();

            // The pipeline runs on a separate, unawaited task so this method can yield items while
            // the steps are still writing. The reader learns that the work has ended only when the
            // writer is completed.
            _ = Task.Run(async () =>
            {
                await channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Action, "开始处理 ...", null), cancellationToken);

                _pipeline.AddStep<GetIntentionStep>()
                    .AddStep<GetReferenceStep>()
                    .AddStep<AfterHitReferenceStep>()
                    .AddStep<AfterMissReferenceStep>();

                await _pipeline.ExecuteAsync(context);
                channel.Writer.Complete();
            }, cancellationToken).ContinueWith(async task =>
            {
                // The continuation runs only if the task faulted. It sends an Error item with the
                // exception message and then completes the writer, because otherwise the read loop
                // below would keep waiting for more items.
                if (task.Exception != null)
                {
                    _logger.LogError("Pipelines encountered an exception: {@ex}", task.Exception);

                    await channel.Writer.WriteAsync(new StreamMessageModel(StreamMessageType.Error, task.Exception.Message, null), cancellationToken);

                    channel.Writer.Complete();
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            StringBuilder sb = new();

            // The loop ends once the writer is completed and every item has been read. All items,
            // including Action and Error ones, are passed on to the caller, but only Message
            // content goes into the saved reply.
            await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
            {
                if (item.Type == StreamMessageType.Message)
                {
                    sb.Append(item.Content);
                }
                yield return item;
            }

            // Nothing is saved when no Message text arrived, such as after a fault before any
            // output.
            if (sb.Length == 0)
            {
                yield break;
            }

            var content = sb.ToString();

            // The reply's tokens are counted with the gpt-3.5-turbo tokenizer and added to
            // whatever output count the pipeline already recorded.
            var completionTokens = content.GetTokenCount("gpt-3.5-turbo");

            context.TokenUsage.Output += completionTokens;

            await SaveConversationMessageAsync(request, context.Conversation, currentUser, content, context.TokenUsage, cancellationToken);

        }

        private async Task SaveConversationMessageAsync(GenerateStreamMessageCommand request, ChatConversation conversation
            , ApplicationUser? currentUser
            , string message
            , TokenUsage tokenUsage
            , CancellationToken cancellationToken)
        {
            // The row is keyed by request.RequestId and stores the user's prompt and image URLs
            // next to the generated content.
            await _db.Set<ChatMessage>().AddAsync(new ChatMessage()
            {
                Id = request.RequestId,
                ConversationId = conversation.Id,

                UserId = currentUser?.Id,
                UserName = currentUser?.DisplayName,

                ExternalUserId = request.CurrentExternalUserId,
                ThirdPartyAppName = request.CurrentThirdPartyAppName,
                Prompt = request.Content,
                PromptImageUrls = request.ImageUrls,
                Content = message,
                CreatedOn = _time.Now,
                TokenUsage = tokenUsage
            }, cancellationToken);

            await _db.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// A missing workspace or workspace-user row simply adds no secrets.
        /// </summary>
        private async Task<IReadOnlyDictionary<string,string>> GetSecrets(GenerateStreamMessageCommand request)
        {
            var workspace = await _db.Workspaces.AsNoTracking()
                .Where(w => w.Id == request.CurrentWorkspaceId)
                .FirstOrDefaultAsync();

            var workspaceSecrets = workspace?.Secrets ?? [];

            var workspaceUser = await _db.WorkspaceUsers.AsNoTracking()
                .Where(w => w.WorkspaceId == request.CurrentWorkspaceId && w.UserId == request.CurrentUserId)
                .FirstOrDefaultAsync();

            Dictionary<string, string> workspaceUserSecrets = workspaceUser?.Secrets ?? [];

            // Workspace entries come first and user entries second, so Last() lets a user secret
            // override a workspace secret with the same key. For example, workspace {"k":"a"} and
            // user {"k":"b"} give "k" = "b".
            return new Dictionary<string, string>[] { workspaceSecrets, workspaceUserSecrets }
                .SelectMany(dict => dict)
                .GroupBy(pair => pair.Key)
                .ToDictionary(group => group.Key, group => group.Last().Value)
            .AsReadOnly();
        }
    }
}
