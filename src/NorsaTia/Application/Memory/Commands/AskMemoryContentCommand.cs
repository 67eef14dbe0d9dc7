/*
 * Answers a question from the text of one stored content item. The handler builds the collection's
 * index name and limits the search to that item's document. It then asks the kernel memory,
 * passing the caller's threshold as the minimum relevance. The validator only requires a non-empty
 * question.
 */
using NorsaTia.Application.Memory.Models;
using NorsaTia.Application.Memory.Services;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Memory;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.Memory.Commands;

public class AskMemoryContentCommand : RequestCurrentUser, IRequest<MemoryAnswer>
{
    public string Question { get; set; } = string.Empty;
    /// <summary>
    /// Not bound from the request; the controller fills this and ContentId from the route.
    /// </summary>
    [BindNever]
    public string MemoryKey { get; set; } = string.Empty;
    [BindNever]
    public string ContentId { get; set; } = string.Empty;
    /// <summary>
    /// 匹配度阈值 0.1-1.0
    /// </summary>
    public double MatchSimilarity { get; set; } = 0.7;
}

public class AskMemoryContentCommandHandler : IRequestHandler<AskMemoryContentCommand, MemoryAnswer>
{
    private readonly IMemoryService _memoryService;

    public AskMemoryContentCommandHandler(IMemoryService memoryService)
    {
        _memoryService = memoryService;
    }

    public async Task<MemoryAnswer> Handle(AskMemoryContentCommand request, CancellationToken cancellationToken)
    {
        var km = await _memoryService.GetKernelMemoryAsync();
        // Index name is the workspace id, a hyphen, then the collection key, e.g. workspace 5 and
        // key docs give 5-docs; the delete handlers build the same form.
        var memoryIndex = request.CurrentWorkspaceId + "-" + request.MemoryKey;
        var filter = new MemoryFilter().ByDocument(request.ContentId);
        //filter by Similarity
        return await km.AskAsync(request.Question, memoryIndex, filter, minRelevance: request.MatchSimilarity, cancellationToken: cancellationToken);
    }
}

public class AskMemoryContentCommandValidator : AbstractValidator<AskMemoryContentCommand>
{
    public AskMemoryContentCommandValidator()
    {
        RuleFor(x => x.Question).NotEmpty();
    }
}
