using NorsaTia.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;

namespace NorsaTia.Filters;

/// <summary>
/// Fills the signed-in user into the bound arguments that are <see cref="RequestCurrentUser"/>,
/// for controller actions and for endpoint routes.
/// </summary>
public class RequestCurrentUserResolver : IEndpointFilter, IActionFilter
{
    /// <summary>
    /// Runs before the handler, so the bound arguments already carry the user.
    /// </summary>
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        Resolve(context.HttpContext, context.Arguments);
        return next(context);
    }

    public void OnActionExecuting(ActionExecutingContext context) =>
        Resolve(context.HttpContext, context.ActionArguments.Values);

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }

    /// <summary>
    /// Every RequestCurrentUser argument gets the same principal; other arguments are left as
    /// bound.
    /// </summary>
    private static void Resolve(HttpContext httpContext, IEnumerable<object?> arguments)
    {
        foreach (var request in arguments.OfType<RequestCurrentUser>())
        {
            request.SetCurrentUser(httpContext.Context().UserPrincipal);
        }
    }
}
