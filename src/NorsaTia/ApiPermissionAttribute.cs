using System.Net;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Security;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia;

/// <summary>
/// Lets the call through only when the signed-in user holds the permission in the current workspace
/// (or in the workspace of the route's workspace_id).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class ApiPermissionAttribute(string permission) : Attribute, IAsyncAuthorizationFilter
{
    public string Permission { get; } = permission;

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var principal = context.HttpContext.User;
        var userId = principal.GetUserId();
        if (userId == null) return; // [Authorize] answers the anonymous call

        // A workspace_id in the route overrides the token's workspace, and the permission is then
        // checked in that workspace.
        var workspaceId = context.RouteData.Values["workspace_id"]?.ToString() ?? principal.GetWorkspaceId() ?? string.Empty;
        var services = context.HttpContext.RequestServices;
        var user = await services.GetRequiredService<IIdentityService>().GetUserAsync(userId, workspaceId);
        // An unknown user is refused like a missing permission, with 403. When several of these
        // attributes are present, each must pass.
        if (user == null || !new PermissionSet(user.Permissions).Allows(Permission, workspaceId))
        {
            throw new IdentityException(
                services.GetRequiredService<IStringLocalizer>()["You are not authorized to access this resource."],
                statusCode: HttpStatusCode.Forbidden);
        }
    }
}
