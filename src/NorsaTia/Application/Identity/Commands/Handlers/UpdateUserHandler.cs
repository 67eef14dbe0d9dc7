/*
 * One handler class serves five user-administration commands. The profile update and avatar
 * deletion go through the identity service. Both then evict the cached authenticated-user models
 * for every workspace the user belongs to, so the next request reloads the changed details.
 * Disable and activate flip a flag through UserManager. Password reset looks the user up first and
 * resets by email.
 */
using NorsaTia.Cache;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Infrastructure.Identity.Requests;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.Identity.Commands.Handlers;

public class UpdateUserHandler : IRequestHandler<UpdateUserCommand>, IRequestHandler<DisableUserCommand>,
    IRequestHandler<ActivateUserCommand>, IRequestHandler<ResetPasswordCommand>, IRequestHandler<DeleteAvatarCommand>
{
    private readonly IIdentityService identityService;
    private readonly ICache cache;
    private readonly ApplicationDbContext dbContext;
    private readonly UserManager<ApplicationUser> userManager;
    private readonly IStringLocalizer localizer;

    public UpdateUserHandler(IIdentityService identityService, ICache cache, ApplicationDbContext dbContext,
        UserManager<ApplicationUser> userManager, IStringLocalizer localizer)
    {
        this.identityService = identityService;
        this.cache = cache;
        this.dbContext = dbContext;
        this.userManager = userManager;
        this.localizer = localizer;
    }

    public async Task Handle(DeleteAvatarCommand request, CancellationToken cancellationToken)
    {
        await identityService.DeleteAvatarAsync(request.UserId!);

        // 由于用户头像信息存储在缓存中，需要删除缓存以便下次请求时重新加载用户信息
        var workspaceIds = await dbContext.WorkspaceUsers.AsNoTracking().Where(w => w.UserId == request.UserId)
            .Select(w => w.WorkspaceId).ToArrayAsync();

        // Appending an empty id also clears the key for tokens without a workspace. For example,
        // user u1 in workspaces a and b removes AuthenticatedUserModel:u1:a,
        // AuthenticatedUserModel:u1:b and AuthenticatedUserModel:u1:.
        foreach (var workspaceId in workspaceIds.Append(string.Empty))
        {
            var cacheKey = $"AuthenticatedUserModel:{request.UserId}:{workspaceId}";
            cache.Remove(cacheKey);
        }
    }

    public async Task Handle(UpdateUserCommand request, CancellationToken cancellationToken)
    {
        // Eviction runs only after this update returns, so if the update throws, the cached models
        // are left as they were.
        await identityService.UpdateProfileAsync(new UpdateProfileRequest()
        {
            DisplayName = request.DisplayName,
            AvatarUrl = request.AvatarUrl,
            Email = request.Email,
            Gender = request.Gender,
        }, request.UserId!);

        // 由于用户头像信息存储在缓存中，需要删除缓存以便下次请求时重新加载用户信息
        var workspaceIds = await dbContext.WorkspaceUsers.AsNoTracking().Where(w => w.UserId == request.UserId)
            .Select(w => w.WorkspaceId).ToArrayAsync();

        foreach (var workspaceId in workspaceIds.Append(string.Empty))
        {
            var cacheKey = $"AuthenticatedUserModel:{request.UserId}:{workspaceId}";
            cache.Remove(cacheKey);
        }
    }

    public async Task Handle(DisableUserCommand request, CancellationToken cancellationToken)
    {
        var user = await userManager.FindByIdAsync(request.UserId);
        // An unknown user id is silently ignored here and in activation, unlike password reset,
        // which throws.
        if (user is not null)
        {
            user.IsDisabled = true;
            await userManager.UpdateAsync(user);
        }
    }

    public async Task Handle(ActivateUserCommand request, CancellationToken cancellationToken)
    {
        var user = await userManager.FindByIdAsync(request.UserId);
        if (user is not null)
        {
            user.IsDisabled = false;
            await userManager.UpdateAsync(user);
        }
    }

    public async Task Handle(ResetPasswordCommand request, CancellationToken cancellationToken)
    {
        // The reset is keyed by the found user's email, so the id only serves to locate that
        // email.
        var user = await userManager.FindByIdAsync(request.UserId);
        if (user is null)
            throw new PreconditionException(localizer["User not found"]);

        await identityService.ResetPasswordAsync(new ResetPasswordRequest()
        {
            Email = user.Email,
            Password = request.Password,
        }, true);
    }
}
