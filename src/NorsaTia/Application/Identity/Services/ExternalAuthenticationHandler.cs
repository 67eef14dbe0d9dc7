/*
 * Authenticates requests from registered third parties by a signed token in the Authorization
 * header. The handler cuts off a fixed prefix, decodes the rest from Base64 into JSON token data,
 * and loads the enabled third party named by its app id. It then recomputes an MD5 over that
 * party's stored hash token and the token fields and compares it with the sent hash, before
 * checking expiry. On success the principal comes from the party's creator, its workspace and the
 * external user id, with the app id added as a claim. Each failure returns Fail, most with one
 * localized message.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using NorsaTia.Data;
using NorsaTia.Extensions;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace NorsaTia.Application.Identity.Services;

public class ExternalUserAuthenticationHandler : AuthenticationHandler<ExternalUserAuthenticationOptions>
{
    private readonly IStringLocalizer _t;

    private readonly ApplicationDbContext _db;

    private readonly ILogger<ExternalUserAuthenticationHandler> _logger;

    public ExternalUserAuthenticationHandler(IOptionsMonitor<ExternalUserAuthenticationOptions> options,
        ILoggerFactory logger, UrlEncoder encoder, IStringLocalizer t,
        ApplicationDbContext db)
        : base(options, logger, encoder)
    {
        _t = t;
        _db = db;
        _logger = logger.CreateLogger<ExternalUserAuthenticationHandler>();
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("Authorization", out var authorizationHeader))
        {
            return AuthenticateResult.Fail("Authorization header is missing.");
        }

        if (string.IsNullOrEmpty(authorizationHeader))
        {
            return AuthenticateResult.Fail("Authorization header is missing.");
        }

        var authorizationHeaderValue = authorizationHeader.ToString();

        // TokenPrefix.Length characters are dropped from the front without comparing them, and the
        // trimmed remainder is taken as the token.
        var token = authorizationHeaderValue[ExternalUserAuthenticationOptions.TokenPrefix.Length..].Trim();

        ThirdPartyTokenData? tokenData;
        try
        {
            // Bad Base64, or JSON that cannot be read as ThirdPartyTokenData, throws here; each
            // such exception is logged and turned into the same failure.
            var decodedToken = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));
            tokenData = System.Text.Json.JsonSerializer.Deserialize<ThirdPartyTokenData>(decodedToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "bad token");
            return AuthenticateResult.Fail(_t["Invalid third party token."]);
        }

        // JSON null deserializes to null and missing fields stay null, so every field used later
        // is checked; ExpiredTime is needed for both the hash and the expiry steps.
        if (tokenData == null ||
            tokenData.AppId.IsNullOrWhiteSpace() ||
            tokenData.UserId.IsNullOrWhiteSpace() ||
            tokenData.Hash.IsNullOrWhiteSpace() ||
            !tokenData.ExpiredTime.HasValue)
        {
            _logger.LogError("token data is not allowed to be null");
            return AuthenticateResult.Fail(_t["Invalid third party token."]);
        }

        // A token is accepted only for an enabled third party whose Id equals its AppId.
        var thirdParty = await _db.ThirdParties.FirstOrDefaultAsync(t => t.Id == tokenData.AppId && t.IsDisabled == false);
        if (thirdParty == null)
        {
            _logger.LogError("third party not found");
            return AuthenticateResult.Fail(_t["Invalid third party token."]);
        }

        var hashToken = thirdParty.HashToken;
        var workspaceId = thirdParty.WorkspaceId;

        if (hashToken.IsNullOrWhiteSpace())
        {
            _logger.LogError("hashToken is null or empty");
            return AuthenticateResult.Fail(_t["Invalid third party token."]);
        }

        // The signed string is hash token, AppId, UserId and ExpiredTime joined with no separator,
        // e.g. key "k", app "a1", user "u7", time 1700000000 give "ka1u71700000000"; the sender
        // must build the same string.
        var hash = $"{hashToken}{tokenData.AppId}{tokenData.UserId}{tokenData.ExpiredTime}".ComputeMD5();
        // FixedTimeEquals compares the UTF-8 bytes without stopping at the first difference;
        // different lengths fail at once, and the comparison is case-sensitive, so the hex casing
        // must match.
        if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(hash), System.Text.Encoding.UTF8.GetBytes(tokenData.Hash!)))
        {
            _logger.LogError("hash not match");
            return AuthenticateResult.Fail(_t["Invalid third party token."]);
        }

        // ExpiredTime is Unix seconds compared with UTC now; because this check follows the hash
        // check, a tampered token reports invalid rather than expired.
        if (DateTimeOffset.FromUnixTimeSeconds(tokenData.ExpiredTime.Value).DateTime < DateTime.UtcNow)
        {
            _logger.LogError("token expired");
            return AuthenticateResult.Fail(_t["Third party token expired."]);
        }

        // The principal is built from the third party's CreatedBy value, its workspace id and the
        // token's user id.
        var principal = thirdParty.CreatedBy.CreatePrincipal(workspaceId, tokenData.UserId);

        // The app id is added in a second identity as the third_party_app_name claim.
        principal.AddIdentity(new ClaimsIdentity([
            new Claim("third_party_app_name", tokenData.AppId)
        ]));

        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        await Task.CompletedTask;

        return AuthenticateResult.Success(ticket);
    }

    /// <summary>
    /// A challenge runs the whole authentication again, database lookup included, and writes a
    /// plain 401 only when that fails; on success nothing is written here.
    /// </summary>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        _logger.LogInformation("third party HandleChallengeAsync");

        var result = await HandleAuthenticateAsync();

        if (!result.Succeeded)
        {
            Response.StatusCode = 401;
            await Response.WriteAsync("Unauthorized");
        }

        await Task.CompletedTask;
    }
}
