/*
 * Base for request models that carry the caller's identity. The attributes keep these properties
 * out of JSON serialisation and model binding, and SetCurrentUser fills them from a claims
 * principal.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using NorsaTia.Infrastructure;
using NorsaTia.Swagger;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace NorsaTia;

/// <summary>
/// A request that carries the signed-in user. It is filled from the HTTP context, never from the request body.
/// </summary>
public abstract class RequestCurrentUser
{
    [JsonIgnore, BindNever, SwaggerExclude]
    public ClaimsPrincipal? User { get; private set; }

    [JsonIgnore, BindNever, SwaggerExclude]
    public string CurrentUserId { get; set; } = string.Empty;

    [JsonIgnore, BindNever, SwaggerExclude]
    public string CurrentWorkspaceId { get; set; } = string.Empty;

    [JsonIgnore, BindNever, SwaggerExclude]
    public string? CurrentExternalUserId => User.GetExternalUserId();

    [JsonIgnore, BindNever, SwaggerExclude]
    public string? CurrentThirdPartyAppName => User.GetThirdPartyAppName();

    public void SetCurrentUser(ClaimsPrincipal? user)
    {
        // A null user leaves every value as it was. A user without a user id or workspace id gets
        // an empty string for that value.
        if (user == null) return;

        User = user;
        CurrentUserId = user.GetUserId() ?? string.Empty;
        CurrentWorkspaceId = user.GetWorkspaceId() ?? string.Empty;
    }
}
