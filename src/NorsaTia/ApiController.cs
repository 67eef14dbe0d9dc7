/*
 * Base for authorized API controllers under the "api" route. It exposes a lazily resolved ISender,
 * the request context, and the current user and workspace ids.
 */
using NorsaTia.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia;

[ApiController]
[Route("api")]
[Authorize]
public abstract class ApiController : ControllerBase
{
    private ISender? _sender;

    protected ISender Sender => _sender ??= HttpContext.RequestServices.GetRequiredService<ISender>();

    protected RequestContext Context => HttpContext.Context();

    /// <summary>
    /// Missing claims yield an empty string rather than null.
    /// </summary>
    protected string CurrentUserId => User.GetUserId() ?? string.Empty;

    protected string CurrentWorkspaceId => User.GetWorkspaceId() ?? string.Empty;
}
