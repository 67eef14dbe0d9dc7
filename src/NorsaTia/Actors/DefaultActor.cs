/*
 * Proto actor that indexes one memory content record into kernel memory when it receives a
 * ProcessMemoryContentMessage, and ignores every other message. For each message it opens a DI
 * scope for the database context and memory service, then marks the record Processing. It removes
 * the old indexed copy if the message is an update, imports the content according to its type and
 * marks the record Completed. Each status change is saved before a memory-content-updated event is
 * pushed to the requesting user, when one is set. On failure the record is set to Error, the user
 * is notified, and the exception is logged and rethrown.
 */
using NorsaTia.Actors.Messages;
using NorsaTia.Application.Memory.Services;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Extensions;
using NorsaTia.Memory;
using NorsaTia.ServerSentEvents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Proto;
using System.Text;

namespace NorsaTia.Actors;

public class DefaultActor : IActor
{
    /// <summary>
    /// Root provider: the DbContext and memory service are resolved from a per-message scope, while
    /// the SSE service and logger come straight from here.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public DefaultActor(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Proto.Actor hands an actor one message at a time, and the upsert is awaited here, so one
    /// record is finished before the next message is read.
    /// </summary>
    public async Task ReceiveAsync(IContext context)
    {
        switch (context.Message)
        {
            case ProcessMemoryContentMessage msg:
                await UpsertMemoryContentAsync(msg);
                break;
            default: break;
        }
    }

    private async Task UpsertMemoryContentAsync(ProcessMemoryContentMessage msg, CancellationToken cancellationToken = default)
    {
        // A fresh scope per message gives each upsert its own DbContext, disposed when the method
        // returns, so tracked entities never carry over between messages.
        using var scope = _serviceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var memoryService = scope.ServiceProvider.GetRequiredService<IMemoryService>();
        var sse = _serviceProvider.GetRequiredService<ISSEService>();
        var logger = _serviceProvider.GetRequiredService<ILogger<DefaultActor>>();

        // All three keys must match, so a record with the same id in another workspace or
        // collection is never picked up.
        var memoryContent = db.MemoryContents
            .FirstOrDefault(w => w.Id == msg.Id
                && w.WorkspaceId == msg.CurrentWorkspaceId
                && w.CollectionKey == msg.CollectionKey);

        // 如果删除了，可能有并发导致查询不到
        if (memoryContent == null)
        {
            return;
        }

        try
        {
            // Saved before the import starts, so the Processing state is visible to clients while
            // the import runs.
            memoryContent.Status = MemoryContentStatus.Processing;
            await db.SaveChangesAsync(cancellationToken);
            if (msg.CurrentUserId != null)
            {
                await sse.SendUserAsync(msg.CurrentUserId, "memory-content-updated", [memoryContent.Id]);
            }

            var memory = await memoryService.GetKernelMemoryAsync();
            // Index name example: workspace "w1" and collection "docs" give "w1-docs"; the delete
            // and the import must use this same name.
            var memoryIndex = msg.CurrentWorkspaceId + "-" + msg.CollectionKey;

            if (msg.IsUpdate)
            {
                // For an update, the previously indexed document with this record's id is removed
                // before the content is imported again under the same id.
                await memory.DeleteDocumentAsync(memoryContent.Id, memoryIndex, cancellationToken);
            }

            switch (msg.ContentType)
            {
                case MemoryContentType.Document:
                    // The file id is the last '/' segment of the content, e.g. "/files/abc123"
                    // gives "abc123"; content without any '/' is used whole.
                    string fileId = msg.Content.Split('/').Last();
                    var file = await db.Files.FindAsync(new object[] { fileId }, cancellationToken);
                    if (file == null)
                    {
                        // Thrown inside the try block, so a missing file ends with the record in
                        // Error status and the user notified.
                        throw new FileNotFoundException("File not found: " + fileId);
                    }
                    await memory.ImportDocumentAsync(file.FilePath, memoryContent.Id, null,
                        memoryIndex, Constants.DefaultPipeline, null, cancellationToken);

                    break;
                case MemoryContentType.WebPage:
                    await memory.ImportWebPageAsync(msg.Content, memoryContent.Id,
                        null, memoryIndex, Constants.DefaultPipeline, null, cancellationToken);

                    break;
                default:
                    // Text, and any type not matched above, is wrapped as UTF-8 bytes and imported
                    // under the fixed file name content.md.
                    var ms = new MemoryStream(Encoding.UTF8.GetBytes(msg.Content));
                    await memory.ImportDocumentAsync(ms, "content.md", memoryContent.Id, null,
                        memoryIndex, Constants.DefaultPipeline, null, cancellationToken);
                    break;
            }

            memoryContent.Status = MemoryContentStatus.Completed;
            await db.SaveChangesAsync(cancellationToken);

            if (msg.CurrentUserId != null)
            {
                await sse.SendUserAsync(msg.CurrentUserId, "memory-content-updated", [memoryContent.Id]);
            }
        }
        catch (Exception e)
        {
            // The Error status is saved on the same scoped context before the user is notified and
            // the exception is rethrown to the actor runtime.
            memoryContent.Status = MemoryContentStatus.Error;
            await db.SaveChangesAsync(cancellationToken);
            if (msg.CurrentUserId != null)
            {
                await sse.SendUserAsync(msg.CurrentUserId, "memory-content-updated", [memoryContent.Id]);
            }
            logger.LogError(e, nameof(UpsertMemoryContentAsync) + " failed");
            throw;
        }
    }
}
