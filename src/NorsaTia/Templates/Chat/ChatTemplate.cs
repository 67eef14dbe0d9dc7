/*
 * Defines the chat application template: it advertises a table of named HTTP links for clients and
 * maps the matching minimal-API endpoints as relative paths on the route builder it is given. Each
 * handler gets the database context, the MediatR sender and other services per request. Reads run
 * directly against EF Core, while message generation, title generation, updates, creation and
 * speech synthesis are sent as commands through the sender. Most handlers first test the
 * conversation against OwnConversations, which narrows conversations to the app and to the
 * caller's user id, external user id and third-party app name taken from the request's claims.
 * Deletions here only set IsDeleted flags and never remove rows.
 */
using NorsaTia;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Repositories;
using NorsaTia.Services;
using NorsaTia.Templates.Chat.Commands;
using NorsaTia.Templates.Chat.Entities;
using NorsaTia.Templates.Chat.Models;
using Dapper;
using Mapster;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Templates.Chat;


    public class ChatTemplate : IAppTemplate
    {
        /// <summary>
        /// Key is spliced into every href in ResourceLinks, so changing it changes all the
        /// advertised paths.
        /// </summary>
        public string Key { get => "chat"; }

        public string Name => "对话应用";

        public string Description => "常规的智能对话类应用";

        /// <summary>
        /// A new array is created on each read.
        /// </summary>
        public string[] ModelAbilities => new string[] { "chat" };

        /// <summary>
        /// Expression-bodied, so a fresh dictionary is built on every access. Each entry pairs a
        /// route name with its HTTP method and a templated href whose {app_id}, {conversation_id}
        /// and {message_id} placeholders the client fills in. The entries mirror the routes in
        /// AddRoutes; for example, GetConversation yields Get
        /// /v1/chat/{app_id}/conversations/{conversation_id}.
        /// </summary>
        public Dictionary<string, ResourceLink> ResourceLinks => new Dictionary<string, ResourceLink>
        {
            ["GetConversations"] = new ResourceLink
            {
                Method = "Get",
                Href = "/v1/" + Key + "/{app_id}/conversations",
            },
            ["CreateConversation"] = new ResourceLink
            {
                Method = "Post",
                Href = "/v1/" + Key + "/{app_id}/conversations",
            },
            ["GetConversation"] = new ResourceLink
            {
                Method = "Get",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}",
            },
            ["DeleteConversation"] = new ResourceLink
            {
                Method = "Delete",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}",
            },
            ["UpdateConversation"] = new ResourceLink
            {
                Method = "Put",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}",
            },
            ["GetConversationMessages"] = new ResourceLink
            {
                Method = "Get",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/messages",
            },
            ["ClearConversationMessages"] = new ResourceLink
            {
                Method = "Delete",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/messages",
            },
            ["GenerateMessage"] = new ResourceLink
            {
                Method = "Post",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/messages",
            },
            ["GenerateStreamMessage"] = new ResourceLink
            {
                Method = "Post",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/messages-stream",
            },
            ["GenerateConversationTitle"] = new ResourceLink
            {
                Method = "Post",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/get-title",
            },
            ["GetConversationMessageActionLogs"]= new ResourceLink
            {
                Method = "Get",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/message-action-logs",
            },
            ["GetMessageActionLogs"] = new ResourceLink
            {
                Method = "Post",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/messages/{message_id}/message-action-logs",
            },
            ["GetMessageSynthesize"] = new ResourceLink
            {
                Method = "Get",
                Href = "/v1/" + Key + "/{app_id}/conversations/{conversation_id}/messages/{message_id}/synthesize",
            }
        };

        /// <summary>
        /// Paths here must stay in step with ResourceLinks. Those hrefs carry a /v1/{Key}/{app_id}
        /// prefix that these paths lack, so the builder passed in must supply the app_id route
        /// value that every handler binds.
        /// </summary>
        public void AddRoutes(IEndpointRouteBuilder app) {
            app.MapGet("/conversations", GetConversations)
                .WithSummary("获取对话");
            app.MapPost("/conversations", CreateConversation)
                .WithSummary("创建对话");
            // Only GetConversation, DeleteConversation and UpdateConversation get endpoint names.
            // CreateConversation depends on the name GetConversation to build its Location header.
            app.MapGet("/conversations/{conversation_id}", GetConversation)
                .WithName("GetConversation")
                .WithSummary("获取对话");
            app.MapDelete("/conversations/{conversation_id}", DeleteConversation)
                .WithName("DeleteConversation")
                .WithSummary("删除对话");
            app.MapPut("/conversations/{conversation_id}", UpdateConversation)
                .WithName("UpdateConversation")
                .WithSummary("更新对话");
            app.MapGet("/conversations/{conversation_id}/messages", GetConversationMessages)
                .WithSummary("获取对话消息");
            app.MapDelete("/conversations/{conversation_id}/messages", ClearConversationMessages)
                .WithSummary("清空对话消息");
            app.MapPost("/conversations/{conversation_id}/messages", GenerateMessage)
                .WithSummary("生成对话消息");
            app.MapPost("/conversations/{conversation_id}/messages-stream", GenerateStreamMessage)
                .WithSummary("生成流式对话消息");
            app.MapPost("/conversations/{conversation_id}/get-title", GenerateConversationTitle)
                .WithSummary("生成对话标题");
            app.MapGet("/conversations/{conversation_id}/message-action-logs", GetConversationMessageActionLogs)
                .WithSummary("获取对话消息操作日志");
            app.MapPost("/conversations/{conversation_id}/messages/{message_id}/message-action-logs", GetMessageActionLogs)
                .WithSummary("获取消息操作日志");
            app.MapGet("/conversations/{conversation_id}/messages/{message_id}/synthesize", GetMessageSynthesize)
                .WithSummary("获取消息语音合成结果");


        }

        /// <summary>
        /// Returns the synthesized audio for one message as a file, or 204 when nothing usable
        /// comes back. The conversation must be one of the caller's own.
        /// </summary>
        private async Task<IResult> GetMessageSynthesize(
            HttpContext context,
            [FromServices] ISender sender,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId,
            [FromRoute(Name = "message_id")] string messageId,
            [FromQuery(Name = "voice")] string? voice,
            [FromQuery(Name = "format")] string? format,
            [FromQuery(Name = "speed")] float? speed
            )
        {
            // A missing or foreign conversation is reported as a missing ChatMessage keyed by the
            // message id, not as a missing conversation.
            if (!await OwnConversations(db, context, appId).AnyAsync(f => f.Id == conversationId))
                throw new NotFoundException(nameof(ChatMessage), messageId);
            var cmd = new GetMessageSynthesizeCommand(appId, conversationId, messageId);
            // Blank or absent query values leave the command's own defaults in place. Speed is
            // applied whenever it is present, including 0.
            if (voice.IsNotNullAndWhiteSpace()) cmd.Voice = voice;
            if (format.IsNotNullAndWhiteSpace()) cmd.Format = format;
            if (speed.HasValue) cmd.Speed = speed.Value;

            var result = await sender.Send(cmd);

            // A file is returned only when the result is readable and carries both data and a MIME
            // type. A null result, an unreadable one, or one missing either part falls through to
            // 204.
            if (result != null && result.CanRead)
            {
                if (result.Data.HasValue && result.MimeType != null)
                {
                    return Results.File(result.Data.Value.ToArray(), result.MimeType);
                }

            }
            
            return Results.NoContent();
        }

        /// <summary>
        /// Lists the action logs of one message, oldest first. The ownership and membership tests
        /// sit inside the same query: a log is returned only if the conversation is among the
        /// caller's and the message belongs to that conversation. Any mismatch yields an empty
        /// array instead of an error.
        /// </summary>
        private IResult GetMessageActionLogs(
            HttpContext context,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId,
            [FromRoute(Name = "message_id")] string messageId
            )
        {
            var conversations = OwnConversations(db, context, appId);
            // conversations is an unexecuted IQueryable, so the Any calls become subqueries of
            // this one query. The result is read without tracking and materialized synchronously.
            return Results.Ok(db.Set<ChatMessageLog>().Where(log=>log.MessageId == messageId && conversations.Any(c => c.Id == conversationId) && db.Set<ChatMessage>().Any(m => m.Id == messageId && m.ConversationId == conversationId)).OrderBy(log => log.CreatedAt).AsNoTracking().ToArray());
        }

        /// <summary>
        /// Lists every action log of every message in a conversation, oldest first. Logs are joined
        /// to messages on MessageId, and only rows whose message is in the conversation are kept.
        /// If the conversation is not the caller's, the condition fails for every row and the array
        /// comes back empty.
        /// </summary>
        private IResult GetConversationMessageActionLogs(
            HttpContext context,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId
            )
        {
            var conversations = OwnConversations(db, context, appId);
            return Results.Ok(db.Set<ChatMessageLog>().Join(db.Set<ChatMessage>(), log => log.MessageId, message => message.Id, (log, message) => new
                                {
                                    log,
                                    message
                                })
                               .Where(w => w.message.ConversationId == conversationId && conversations.Any(c => c.Id == conversationId))
                               .OrderBy(o => o.log.CreatedAt)
                               .Select(s=>s.log)
                               .AsNoTracking().ToArray());
        }

        /// <summary>
        /// Registers nothing for this template and returns the collection unchanged.
        /// </summary>
        public static IServiceCollection ConfigureServices(IServiceCollection services, IConfiguration config)
        {
            return services;
        }

        /// <summary>
        /// Asks the command handler for a title once the conversation is confirmed as the caller's.
        /// A missing or foreign conversation throws PreconditionException instead of the
        /// NotFoundException used elsewhere. The model from the sender becomes the response body
        /// and may be null.
        /// </summary>
        private static async Task<ConversationTitleModel?> GenerateConversationTitle(
            HttpContext context,
            [FromServices] ISender sender,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId
            )
        {
            if (!await OwnConversations(db, context, appId).AnyAsync(f => f.Id == conversationId))
                throw new PreconditionException("conversation not found");
            var cmd = new GenerateConversationTitleCommand(appId, conversationId);
            return await sender.Send(cmd);
        }

        /// <summary>
        /// Only the title is copied from the body. The command's handler applies the change, and
        /// the endpoint answers 204 once it finishes.
        /// </summary>
        private static async Task<IResult> UpdateConversation(
            HttpContext context,
            [FromServices] ISender sender,
            [FromServices] ApplicationDbContext db,
            [FromBody] UpdateConversationCommandDto dto,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId)
        {
            if (!await OwnConversations(db, context, appId).AnyAsync(f => f.Id == conversationId))
                throw new NotFoundException(nameof(ChatConversation), conversationId);
            var cmd = new UpdateConversationCommand(appId, conversationId)
            {
                Title = dto.Title,
            };
            await sender.Send(cmd);

            return Results.NoContent();
        }

        /// <summary>
        /// Soft-deletes one of the caller's conversations and is idempotent. A missing, foreign or
        /// already deleted conversation also gets 204, so the client cannot tell these cases apart.
        /// The conversation's messages are left as they are.
        /// </summary>
        public static async Task<IResult> DeleteConversation(
            HttpContext context,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId)
        {
            var conversation = await OwnConversations(db, context, appId).FirstOrDefaultAsync(f => f.Id == conversationId);
            if (conversation == null || conversation.IsDeleted)
            {
                return Results.NoContent();
            }
            // The entity was loaded without AsNoTracking, so SaveChangesAsync picks up this flag
            // change.
            conversation.IsDeleted = true;
            await db.SaveChangesAsync();
            return Results.NoContent();
        }

        /// <summary>
        /// Non-streaming generation. The body is mapped onto the command with Mapster, then the
        /// route values replace whatever the body held for AppId and ConversationId, and the reply
        /// from the handler is returned as 200.
        /// </summary>
        private static async Task<IResult> GenerateMessage(
            HttpContext context,
            [FromServices] ISender sender,
            [FromBody] GenerateMessageCommandDto dto,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId)
        {
            var cmd = dto.Adapt<GenerateMessageCommand>();
            cmd.AppId = appId;
            cmd.ConversationId = conversationId;
            // Leading and trailing whitespace is stripped before the command is sent; Trim needs
            // Content to be non-null.
            cmd.Content = cmd.Content.Trim();
          
            var result = await sender.Send(cmd);
            
            return Results.Ok(result);
        }
        /// <summary>
        /// Streams a generated reply as Server-Sent Events: each chunk is written as a data: line
        /// holding its JSON, and data: [DONE] closes the stream. The chunk stream is read to its
        /// end even after the client leaves; only the writing stops, so the enumeration runs to
        /// completion either way.
        /// </summary>
        private static async Task GenerateStreamMessage(
            HttpContext context, 
            [FromServices] ISender sender, 
            [FromServices] ILogger<ChatTemplate> logger,
            [FromServices] IDateTime time,
            [FromServices] ApplicationDbContext db,
            [FromBody] GenerateMessageCommandDto dto,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId)
        {
            if (!await OwnConversations(db, context, appId).AnyAsync(f => f.Id == conversationId))
                throw new NotFoundException(nameof(ChatConversation), conversationId);
            // The start time feeds the duration in the closing statistics log. It comes from
            // IDateTime, so it follows that service's clock.
            var startTime = time.Now;
            var cmd = dto.Adapt<GenerateStreamMessageCommand>();
            cmd.AppId = appId;
            cmd.ConversationId = conversationId;
            cmd.Content = cmd.Content.Trim();
            // Attaches the user named in the body to the command before it is sent.
            cmd.SetCurrentUser(dto.User);
            cmd.RequestId = Guid.NewGuid().ToString(); // 为请求生成唯一ID，方便追踪
            logger.LogInformation("Start processing message generation request. RequestId: {RequestId}, AppId: {AppId}, ConversationId: {ConversationId}", 
                cmd.RequestId, appId, conversationId);
                
            // Returns an async enumerable that the loop below reads chunk by chunk.
            var result = sender.CreateStream(cmd);
            
            // 设置响应头
            var response = context.Response;
            // Headers must be set before the first WriteAsync, because the first write starts the
            // response. X-Accel-Buffering: no asks a buffering reverse proxy to pass chunks
            // through as they come.
            response.Headers.Append("Content-Type", "text/event-stream");
            response.Headers.Append("Cache-Control", "no-cache, must-revalidate");
            response.Headers.Append("X-Accel-Buffering", "no");

            // 定义一个标志来跟踪客户端是否仍然连接
            bool clientConnected = true;
            // These counters feed only the final statistics log.
            int tokenCount = 0;
            int chunkCount = 0;
            
            try
            {
                // 逐块发送数据（Server-Sent Events格式）
                await foreach (var chunk in result)
                {
                    // Every chunk is counted, whatever its type.
                    chunkCount++;
                    // 统计token数量 (只统计实际的内容生成，不统计完成信号等)
                    if (chunk.Type == StreamMessageType.Message && chunk.Content != null)
                    {
                        // 简单估计token数，实际应用中可使用更准确的分词器
                        tokenCount += chunk.Content.GetTokenCount("gpt-3.5-turbo");
                    }
                    
                    // 检查客户端连接是否已中断
                    if (clientConnected && !context.RequestAborted.IsCancellationRequested)
                    {
                        // A failed write or flush marks the client as gone. Later chunks are still
                        // read but no longer written.
                        try
                        {
                            await response.WriteAsync($"data: {chunk.ToJson()}\n\n");
                            await response.Body.FlushAsync();
                        }
                        catch (Exception ex)
                        {
                            // 客户端端已断开连接，但我们继续运行后台任务
                            logger.LogInformation("Client disconnected, but message generation will continue in the background. RequestId: {RequestId}, Error: {Error}", 
                                cmd.RequestId, ex.Message);
                            clientConnected = false;
                        }
                    }
                    else if (clientConnected)
                    {
                        // 检测到客户端连接已中断
                        logger.LogInformation("Client disconnected detected, message generation will continue in the background. RequestId: {RequestId}", cmd.RequestId);
                        // A cancelled RequestAborted token is treated as a disconnect. The flag
                        // then stays false, so this message is logged only once.
                        clientConnected = false;
                    }
                }
                
                // 发送结束标记
                if (clientConnected && !context.RequestAborted.IsCancellationRequested)
                {
                    try
                    {
                        // The end marker is sent only if the client was still connected after the
                        // last chunk.
                        await response.WriteAsync($"data: [DONE]\n\n");
                        await response.Body.FlushAsync();
                        logger.LogInformation("Message generation completed and successfully sent to client. RequestId: {RequestId}", cmd.RequestId);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged as a warning, and the statistics log below
                        // still runs.
                        logger.LogWarning("Error writing completion message. RequestId: {RequestId}, Error: {Error}", cmd.RequestId, ex.Message);
                    }
                }
                else
                {
                    logger.LogInformation("Client disconnected, but message generation completed and saved. RequestId: {RequestId}", cmd.RequestId);
                }
                
                // TotalSeconds keeps the fraction, so a 12.5-second run logs as 12.5, not 12.
                var duration = (time.Now - startTime).TotalSeconds;
                logger.LogInformation("Message generation completed - statistics RequestId: {RequestId}, Total time: {Duration} seconds, Chunk count: {ChunkCount}, Estimated token count: {TokenCount}, Client connected: {ClientConnected}", 
                    cmd.RequestId, duration, chunkCount, tokenCount, clientConnected);
            }
            catch (Exception ex)
            {
                // 出现异常时记录日志
                logger.LogError(ex, "Error during message generation, but trying to continue saving messages. RequestId: {RequestId}", cmd.RequestId);
                // Errors from reading the stream or from the logging above land here. If the
                // client is already gone, nothing more is written. Otherwise an error event and
                // the end marker are sent, and these writes are not wrapped in their own try, so
                // an exception from them leaves the handler.
                if (!clientConnected || context.RequestAborted.IsCancellationRequested)
                {
                    return;
                }
                
                // 发送错误消息
                var errorResponse = new { code = 0, message = 500, content = ex.Message };
                // The error event reuses the data: framing. Its code field is 0, its message field
                // holds 500, and the exception text goes in content.
                await response.WriteAsync($"data: {errorResponse.ToJson()}\n\n");
                await response.Body.FlushAsync();
                
                // 发送结束标记
                await response.WriteAsync($"data: [DONE]\n\n");
                await response.Body.FlushAsync();
            }
        }

        /// <summary>
        /// Rebuilds the chat history as a flat list in which each stored message becomes two
        /// entries: the user's prompt, then the assistant's reply. A conversation that is not the
        /// caller's, or whose app is missing, yields an empty list instead of an error.
        /// </summary>
        private static async Task<IEnumerable<ChatMessageHistoryModel>> GetConversationMessages(
            HttpRequest request,
            [FromServices] IIdentityService identity,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId)
        {
            var conversation = await OwnConversations(db, request.HttpContext, appId).FirstOrDefaultAsync(f => f.Id == conversationId);
            if (conversation == null)
            {
                return Array.Empty<ChatMessageHistoryModel>();
            }
            // The app supplies the assistant's display name and avatar for every reply.
            var app = await db.Set<AppInfo>().FirstOrDefaultAsync(f => f.Id == conversation.AppId);

            if (app == null)
            {
                return Array.Empty<ChatMessageHistoryModel>();
            }
       
            
            // messages is only a query and runs twice below, once to collect user ids and once in
            // the foreach. It keeps the conversation's non-deleted messages that also match the
            // caller's external user id and third-party app name, oldest first.
            var messages = db.Set<ChatMessage>()
                             .Where(m =>
                              m.ConversationId == conversationId &&
                              m.IsDeleted == false &&
                              m.ExternalUserId == request.HttpContext.User.GetExternalUserId() &&
                              m.ThirdPartyAppName == request.HttpContext.User.GetThirdPartyAppName()
                             )
                             .OrderBy(m => m.CreatedOn)
                             .Select(s => new
                             {
                                 s.Id,
                                 s.UserId,
                                 s.UserName,
                                 s.Prompt,
                                 s.PromptImageUrls,
                                 s.Content,
                                 s.CreatedOn,
                                
                             });
            // User ids are gathered so all avatars can be fetched in one query. Null and empty ids
            // are skipped.
            var userList = messages.ToList().Where(w => !string.IsNullOrEmpty(w.UserId)).Select(s => s.UserId).Distinct().ToHashSet();
            var usersDic = await db.Set<ApplicationUser>().Where(w=>userList.Contains(w.Id))
                                .ToDictionaryAsync(k=>k.Id, v=>v.AvatarUrl);
            var messageList = new List<ChatMessageHistoryModel>();
            foreach (var message in messages)
            {
                // A UserId missing from the dictionary gets a null avatar through
                // GetValueOrDefault.
                var user = new ChatMessageHistoryModel
                {
                    Id = message.Id,
                    UserName = message.UserName,
                    Avatar = message.UserId != null? usersDic.GetValueOrDefault(message.UserId):null,
                    ChatRole = "user",
                    Content = message.Prompt,
                    ImageUrls = message.PromptImageUrls,
                    CreatedOn = message.CreatedOn,
                };
                messageList.Add(user);

                // The reply reuses the message id with an __assistant suffix so the two entries
                // stay distinct, for example m1 and m1__assistant. Both entries carry the
                // message's CreatedOn.
                var assistant = new ChatMessageHistoryModel
                {
                    Id = message.Id + "__assistant",
                    UserName = app.Name,
                    Avatar = app.AvatarUrl,
                    ChatRole = "assistant",
                    Content = message.Content,
                    CreatedOn = message.CreatedOn,
                };

                messageList.Add(assistant);
            }

            return messageList;
        }

        /// <summary>
        /// Soft-deletes all live messages of the conversation with a single SQL UPDATE run through
        /// Dapper on the context's own connection, outside EF change tracking. A missing or foreign
        /// conversation returns 204 without touching anything, and the conversation row itself is
        /// kept.
        /// </summary>
        private static async Task<IResult> ClearConversationMessages(
            HttpContext context,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId,
            [FromServices] ApplicationDbContext db)
        {
            if (!await OwnConversations(db, context, appId).AnyAsync(f => f.Id == conversationId))
                return Results.NoContent();
            await using var conn = db.Database.GetDbConnection();

            // The conversation id is bound as a parameter. The is_deleted = false condition keeps
            // already cleared rows out of the update.
            await conn.ExecuteAsync(@"UPDATE chat_messages SET is_deleted = true WHERE conversation_id = @conversationId AND is_deleted = false", new { conversationId });
            return Results.NoContent();
        }

        /// <summary>
        /// Creates a conversation through the command handler and answers 201 with its DTO. The
        /// Location header points at the route named GetConversation, filled with the app id and
        /// the new conversation's id.
        /// </summary>
        private static async Task<IResult> CreateConversation(
            HttpRequest request,
            [FromServices] ISender sender,
            [FromRoute(Name = "app_id")] string appId,
            [FromBody] CreateConversationCommandDto dto)
        {
            var cmd = dto.Adapt<CreateConversationCommand>();
            cmd.AppId = appId;
            // The body's User is attached to the command, as in the streaming endpoint.
            cmd.SetCurrentUser(dto.User);
            var result = ConversationDto.FromDomain(await sender.Send(cmd), request.HttpContext);

            return Results.CreatedAtRoute("GetConversation", new { app_id = cmd.AppId, conversation_id = result.Id }, result);
        }

        /// <summary>
        /// Lists the caller's live conversations of the app for one scene, newest first; scene
        /// defaults to Chat when it is absent. The filter repeats the OwnConversations conditions
        /// and adds IsDeleted and Scene. The query is returned unexecuted, so it runs when the
        /// response is serialized.
        /// </summary>
        private static IEnumerable<ConversationDto> GetConversations(
            HttpRequest request,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromQuery(Name = "scene")] ConversationScene scene = ConversationScene.Chat)
        {
            var currentUserId = request.HttpContext.User.GetUserId();
            return db.Set<ChatConversation>()
                     .AsNoTracking()
                     .Where(w => 
                       w.AppId == appId && 
                       w.IsDeleted == false && 
                       w.Scene == scene &&
                       w.CreatedBy == currentUserId &&
                       w.ExternalUserId == request.HttpContext.User.GetExternalUserId() &&
                       w.ThirdPartyAppName == request.HttpContext.User.GetThirdPartyAppName()
                     )
                     .OrderByDescending(o => o.CreatedOn)
                     .Select(s => ConversationDto.FromDomain(s, request.HttpContext));
        }

        /// <summary>
        /// Returns null when the conversation is missing or not the caller's, without throwing.
        /// Soft-deleted conversations are still returned, because OwnConversations does not check
        /// IsDeleted.
        /// </summary>
        private static async Task<ConversationDto?> GetConversation(
            HttpRequest request,
            [FromServices] ApplicationDbContext db,
            [FromRoute(Name = "app_id")] string appId,
            [FromRoute(Name = "conversation_id")] string conversationId)
        {
            var conversation = await OwnConversations(db, request.HttpContext, appId).AsNoTracking().FirstOrDefaultAsync(f => f.Id == conversationId);
            if (conversation == null)
            {
                return null;
            }

            return ConversationDto.FromDomain(conversation, request.HttpContext);
        }

        /// <summary>
        /// The app's conversations that the caller made: the same user, external user and third-party app the conversation list matches.
        /// </summary>
        private static IQueryable<ChatConversation> OwnConversations(ApplicationDbContext db, HttpContext context, string appId)
        {
            // The claims are read once into locals, so the query captures plain values instead of
            // calls on the claims principal.
            var currentUserId = context.User.GetUserId();
            var externalUserId = context.User.GetExternalUserId();
            var thirdPartyAppName = context.User.GetThirdPartyAppName();
            // No IsDeleted filter is applied here. Callers that care, such as DeleteConversation,
            // check the flag themselves.
            return db.Set<ChatConversation>().Where(w => w.AppId == appId && w.CreatedBy == currentUserId && w.ExternalUserId == externalUserId && w.ThirdPartyAppName == thirdPartyAppName);
        }
    }
