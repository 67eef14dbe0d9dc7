/*
 * Reads and builds the claims that identify a caller: the user id under "sub", plus optional
 * workspace and external user ids. CreatePrincipal builds an identity from CreateClaims and uses
 * the user id claim as its name claim. Context wraps the HttpContext user so request code can
 * reach it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace NorsaTia.Infrastructure;

public static class ClaimsPrincipalExtensions
{
    public const string UserIdClaimType = "sub";
    public const string WorkspaceIdClaimType = "workspace_id";
    public const string ExternalUserIdClaimType = "external_user_id";
    public const string ThirdPartyAppNameClaimType = "third_party_app_name";

    /// <summary>
    /// These getters return null for a null principal or a missing claim. When a claim type
    /// repeats, they return its first value.
    /// </summary>
    public static string? GetUserId(this ClaimsPrincipal? principal) => principal?.FindFirstValue(UserIdClaimType);

    public static string? GetWorkspaceId(this ClaimsPrincipal? principal) => principal?.FindFirstValue(WorkspaceIdClaimType);

    public static string? GetExternalUserId(this ClaimsPrincipal? principal) =>
        principal?.FindFirstValue(ExternalUserIdClaimType);

    public static string? GetThirdPartyAppName(this ClaimsPrincipal? principal) =>
        principal?.FindFirstValue(ThirdPartyAppNameClaimType);

    public static IEnumerable<Claim> CreateClaims(string userId, string? workspaceId, string? externalUserId = null)
    {
        yield return new Claim(UserIdClaimType, userId);
        // A blank or whitespace id adds no claim, so a principal may carry only the user id.
        if (!string.IsNullOrWhiteSpace(workspaceId)) yield return new Claim(WorkspaceIdClaimType, workspaceId);
        if (!string.IsNullOrWhiteSpace(externalUserId)) yield return new Claim(ExternalUserIdClaimType, externalUserId);
    }

    /// <summary>
    /// A non-empty authentication type makes the identity count as authenticated, and its Name
    /// reads the "sub" claim.
    /// </summary>
    public static ClaimsPrincipal CreatePrincipal(this string userId, string? workspaceId, string? externalUserId = null) =>
        new(new ClaimsIdentity(CreateClaims(userId, workspaceId, externalUserId), "NorsaTia", UserIdClaimType, null));

    public static RequestContext Context(this HttpContext httpContext) => new(httpContext.User);
}

public record RequestContext(ClaimsPrincipal UserPrincipal);
