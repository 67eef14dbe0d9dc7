/*
 * Creates a named personal access token for the current user, bound to the current workspace, and
 * returns its value. The validator rejects an empty name or a remark over 200 characters. The
 * handler then refuses a duplicate name for the same user or a request without a workspace.
 * Otherwise it stores a fresh random token and hands the same string back to the caller.
 */
using NorsaTia.Application;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Services;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
namespace NorsaTia.Application.Identity.Commands;

public class CreateAccessTokenCommand : RequestCurrentUser, IRequest<string>
{
    public required string Name { get; set; }
    public string? Remark { get; set; }
}

public class CreateAccessTokenCommandHandler : IRequestHandler<CreateAccessTokenCommand, string>
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _dateTime;

    public CreateAccessTokenCommandHandler(ApplicationDbContext dbContext, IDateTime time)
    {
        _db = dbContext;
        _dateTime = time;
    }

    public async Task<string> Handle(CreateAccessTokenCommand request, CancellationToken cancellationToken)
    {
        // Names are unique per user, not per workspace, so reusing a name in another workspace
        // still fails here.
        var exists = await _db.UserAccessTokens.FirstOrDefaultAsync(
            w => w.UserId == request.CurrentUserId && w.Name == request.Name,
            cancellationToken);
        if (exists != null)
        {
            throw new PreconditionException("Access token already exists");
        }
        // This check runs after the duplicate lookup, so a request without a workspace still costs
        // one query before it is refused.
        if (string.IsNullOrWhiteSpace(request.CurrentWorkspaceId))
        {
            throw new PreconditionException("Workspace not found");
        }
        // The "N" format gives 32 lowercase hex digits with no hyphens or braces.
        string tokenValue = Guid.NewGuid().ToString("N");
        var entity = new UserAccessToken
        {
            Token = tokenValue,
            Name = request.Name,
            WorkspaceId = request.CurrentWorkspaceId,
            Remark = request.Remark,
            UserId = request.CurrentUserId,
            CreatedBy = request.CurrentUserId,
            CreatedOn = _dateTime.Now
        };
        // Both the uniqueness check and this insert use the same context, and the token is saved
        // with the exact value returned below.
        await _db.UserAccessTokens.AddAsync(entity, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);

        // The caller receives the same value that was stored in Token.
        return tokenValue;
    }
}

public class CreateAccessTokenCommandValidator : AbstractValidator<CreateAccessTokenCommand>
{
    public CreateAccessTokenCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name is required.");
        RuleFor(x => x.Remark).MaximumLength(200).WithMessage("Remark cannot exceed 200 characters.");
    }
}
