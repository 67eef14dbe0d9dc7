/*
 * Before handling, fills in the current user on requests derived from RequestCurrentUser, taking
 * the principal from the active HTTP context.
 */
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Attributes;
using MediatR.Pipeline;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Behaviours;

[ServiceOrder(-2)]
public class RequestWithCurrentUserPreProcess<TRequest>(IHttpContextAccessor httpContextAccessor, ILogger<TRequest> logger) : IRequestPreProcessor<TRequest>
{
    private IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    
    public Task Process(TRequest request, CancellationToken _)
    {
        if (request is not RequestCurrentUser withCurrentUser) return Task.CompletedTask;
        // A user already set on the request is kept and never overwritten.
        if (withCurrentUser.User != null) return Task.CompletedTask;

        var context = _httpContextAccessor.HttpContext;
        // With no HTTP context, such as outside a web request, null is passed to SetCurrentUser.
        var user = context?.Context().UserPrincipal;
        withCurrentUser.SetCurrentUser(user);
        return Task.CompletedTask;
    }

    public ILogger<TRequest> Logger { get; } = logger;
}
