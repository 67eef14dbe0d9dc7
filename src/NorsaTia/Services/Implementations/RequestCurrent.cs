/*
 * Answers several current-context interfaces by reading the user id, workspace id and external
 * user id from the current HTTP request's user principal.
 */
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Services;
using Microsoft.AspNetCore.Http;

namespace NorsaTia.Services.Implementations;

public class RequestCurrent : IRequestCurrent, ICurrentUserService, ITransientService, ICurrentWorkspaceService,
    ICurrentExternalUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public RequestCurrent(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Each value falls back to an empty string, never null, when there is no HTTP context, as
    /// outside a request, or the lookup gives null.
    /// </summary>
    public string CurrentUserId => _httpContextAccessor?.HttpContext?.User.GetUserId() ?? string.Empty;

    public string CurrentWorkspaceId => _httpContextAccessor?.HttpContext?.User.GetWorkspaceId() ?? string.Empty;

    public string CurrentExternalUserId => _httpContextAccessor?.HttpContext?.User.GetExternalUserId() ?? string.Empty;
}
