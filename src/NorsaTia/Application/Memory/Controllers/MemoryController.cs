/*
 * Exposes HTTP endpoints for memory collections and their contents. Reads query the database
 * directly, filtered by the caller's workspace, while create, update, delete, upsert and ask go
 * through Sender as commands. Route values for collection key and content id override whatever the
 * body holds. Search and ask reach the kernel memory index named from workspace id and collection
 * key.
 */
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;
using NorsaTia.Application.Memory.Commands;
using NorsaTia.Application.Memory.Models;
using NorsaTia.Application.Memory.Services;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Memory;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Memory.Controllers;

public class MemoryController : ApiController
{
    /// <summary>
    /// 按memory key ,多个参数使用逗号(,)分割
    /// </summary>
    /// <param name="keys"></param>
    /// <returns></returns>
    [HttpGet("/api/memories")]
    [ProducesResponseType(typeof(IEnumerable<MemoryModel>), 200)]
    public IActionResult GetMemories([FromServices] ApplicationDbContext db, [FromQuery] string keys = null)
    {
        // Every query is scoped to CurrentWorkspaceId, so collections of other workspaces are
        // never listed.
        var query = db.MemoryCollections.AsNoTracking().Where(w => w.WorkspaceId == CurrentWorkspaceId);
        if (keys != null && keys.Length > 0)
        {
            // A list such as a,b selects keys a and b exactly as split, with no trimming; null or
            // an empty string lists all collections.
            var memoryKeys = keys.Split(',');
            query = query.Where(w => memoryKeys.Contains(w.Key));
        }
        var memories = query.Select(s => MemoryModel.FromDomain(s)).ToList();
        return Ok(memories);
    }

    [HttpPost("/api/memories")]
    public async Task<IActionResult> CreateMemory([FromBody] CreateMemoryCollectionCommand cmd)
    {
        await Sender.Send(cmd);
        return Ok();
    }

    [HttpGet("/api/memories/{memory_key}")]
    public async Task<IActionResult> GetMemory([FromRoute(Name = "memory_key")] string memoryKey, [FromServices] ApplicationDbContext db)
    {
        var memory = await db.MemoryCollections.AsNoTracking().Where(w => w.Key == memoryKey && w.WorkspaceId == CurrentWorkspaceId).FirstOrDefaultAsync();
        if (memory == null)
        {
            return NotFound();
        }
        return Ok(MemoryModel.FromDomain(memory));
    }


    [HttpPut("/api/memories/{memory_key}")]
    public async Task<IActionResult> UpdateMemory([FromRoute(Name = "memory_key")] string memoryKey, [FromBody, AutoValidateNever] UpdateMemoryCollectionCommand cmd)
    {
        // The route key replaces any key in the body; AutoValidateNever skips automatic validation
        // of the body.
        cmd.Key = memoryKey;
        var memory = await Sender.Send(cmd);
        return Ok(memory);
    }

    [HttpDelete("/api/memories/{memory_key}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteMemory([FromRoute(Name = "memory_key")] string memoryKey)
    {
        var req = new DeleteMemoryCollectionCommand(memoryKey);
        // The command is built here, so it is given the caller's principal before sending; its
        // handler scopes the lookup by CurrentWorkspaceId.
        req.SetCurrentUser(Context.UserPrincipal);
        await Sender.Send(req);
        return Ok();
    }

    /// <summary>
    /// 测量内容在 memory collection中的相关性
    /// </summary>
    /// <param name="memoryKey"></param>
    /// <param name="q"></param>
    /// <param name="db"></param>
    /// <param name="memoryService"></param>
    /// <returns></returns>
    [HttpGet("/api/memories/{memory_key}/measure")]
    public async Task<IActionResult> MeasureMemoryContents([FromRoute(Name = "memory_key")] string memoryKey, [FromQuery] string q, [FromServices] ApplicationDbContext db,
        [FromServices] IMemoryService memoryService)
    {
        var memory = await db.MemoryCollections.AsNoTracking().Where(w => w.Key == memoryKey && w.WorkspaceId == CurrentWorkspaceId).FirstOrDefaultAsync();
        if (memory == null)
        {
            return NotFound();
        }
        // Builds the same index name the command handlers use, from the stored workspace id and
        // the key.
        var memoryIndex = memory.WorkspaceId + "-" + memoryKey;
        var km = await memoryService.GetKernelMemoryAsync();
        // A missing q is sent as an empty string, with the search limit set to 50.
        var searchResult = await km.SearchAsync(q ?? string.Empty, memoryIndex, limit: 50);
        // Partitions of all matched documents are flattened into one list ordered by relevance,
        // highest first, so chunks from different documents interleave.
        var results = searchResult.Results.SelectMany(x => x.Partitions).OrderByDescending(x => x.Relevance).Select(x => new MemoryContentChunkMeasureModel()
        {
            PartitionNumber = x.PartitionNumber,
            SectionNumber = x.SectionNumber,
            Relevance = x.Relevance,
            Text = x.Text,
            Tags = x.Tags
        });
        return Ok(results);
    }



    /// <summary>
    /// 获取Memory Contents
    /// </summary>
    /// <param name="memoryKey"></param>
    /// <param name="db"></param>
    /// <param name="page"></param>
    /// <param name="limit"></param>
    /// <returns></returns>
    [HttpGet("/api/memories/{memory_key}/contents")]
    public async Task<IActionResult> GetMemoryContents([FromRoute(Name = "memory_key")] string memoryKey, [FromServices] ApplicationDbContext db,
        [FromQuery] MemoryContentType? contentType = default, [FromQuery] string q = null, [FromQuery] int page = 1, [FromQuery] int limit = 10)
    {
        // Pages are one-based for callers; page 0 or below is treated as page 1 and then turned
        // into a zero-based index for Skip.
        if (page < 1) page = 1;
        int pageIndex = page - 1;
        var query = db.MemoryContents.AsNoTracking().Where(w => w.CollectionKey == memoryKey && w.WorkspaceId == CurrentWorkspaceId);
        if (contentType.HasValue)
        {
            query = query.Where(w => w.ContentType == contentType);
        }
        if (q.IsNotNullAndWhiteSpace())
        {
            // Space-separated keywords; a row matches if any keyword occurs in its content or its
            // non-null title, e.g. q = invoice tax matches rows holding either word.
            var keywords = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            query = query.Where(w =>
            keywords.Any(k => w.Content.Contains(k)) ||
            (w.Metadata.Title != null && keywords.Any(k => w.Metadata.Title.Contains(k)))
            );
        }
        int totalCount = await query.CountAsync();
        // Total pages round up: 25 rows with limit 10 give 3.
        int totalPage = (int)Math.Ceiling((double)totalCount / limit);
        // Rows are ordered by Rank, then paged: page 3 with limit 10 skips 20 rows and takes 10.
        var model = await query.OrderBy(o => o.Rank).Skip(pageIndex * limit).Take(limit).Select(s => MemoryContentModel.FromDomain(s)).ToListAsync();
        return Ok(new { DataSet = model, TotalCount = totalCount, TotalPage = totalPage });
    }

    [HttpPost("/api/memories/{memory_key}/contents")]
    public async Task<IActionResult> UpsertMemoryContent([FromBody] UpsertMemoryContentCommandDto dto, [FromRoute(Name = "memory_key")] string memoryKey)
    {
        // The DTO is mapped to the command, then the route key and caller are set, so the body
        // cannot choose the collection.
        var cmd = dto.Adapt<UpsertMemoryContentCommand>();
        cmd.CollectionKey = memoryKey;
        cmd.SetCurrentUser(Context.UserPrincipal);
        var model = await Sender.Send(cmd);
        return Ok(model);
    }

    [HttpGet("/api/memories/{memory_key}/contents/{content_id}")]
    [ProducesResponseType(typeof(MemoryContentModel), 200)]
    public async Task<IActionResult> GetMemoryContent([FromRoute(Name = "memory_key")] string memoryKey, [FromRoute(Name = "content_id")] string contentId, [FromServices] ApplicationDbContext db)
    {
        // The content must belong to both the routed collection and the caller's workspace,
        // otherwise 404.
        var content = await db.MemoryContents.AsNoTracking().Where(w => w.Id == contentId && w.CollectionKey == memoryKey && w.WorkspaceId == CurrentWorkspaceId).FirstOrDefaultAsync();
        if (content == null)
        {
            return NotFound();
        }
        var result = MemoryContentModel.FromDomain(content);
        return Ok(result);
    }

    /// <summary>
    /// 向记忆提问
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns></returns>
    [HttpPost("/api/memories/{memory_key}/contents/{content_id}/ask")]
    [ProducesResponseType(typeof(MemoryContentAnswerModel), 200)]
    public async Task<IActionResult> AskMemoryContent([FromRoute(Name = "memory_key")] string memoryKey, [FromRoute(Name = "content_id")] string contentId, [FromBody] AskMemoryContentCommand cmd)
    {
        // These properties are marked BindNever, so only the route supplies them.
        cmd.MemoryKey = memoryKey;
        cmd.ContentId = contentId;
        var answer = await Sender.Send(cmd);
        // A NoResult answer is returned with status 200 and its reason, not as an error.
        if (answer.NoResult)
        {
            return Ok(new MemoryContentAnswerModel()
            {
                NoResult = true,
                Reason = answer.NoResultReason
            });
        }
        return Ok(new MemoryContentAnswerModel()
        {
            NoResult = false,
            Answer = answer.Result
        });
    }

    [HttpDelete("/api/memories/{memory_key}/contents/{content_id}")]
    [ProducesResponseType(204)]
    public async Task<IActionResult> DeleteMemoryContent([FromRoute(Name = "memory_key")] string memoryKey, [FromRoute(Name = "content_id")] string contentId, [FromServices] ApplicationDbContext db)
    {
        // Given the caller's principal, like DeleteMemory; a missing collection surfaces as the
        // handler's PreconditionException.
        var req = new DeleteMemoryContentCommand(memoryKey, contentId);
        req.SetCurrentUser(Context.UserPrincipal);
        await Sender.Send(req);
        return Ok();
    }
}
