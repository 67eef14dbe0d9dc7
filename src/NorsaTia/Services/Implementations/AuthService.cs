/*
 * Builds and signs an HMAC-SHA256 JWT that carries the user and workspace claims. The issuer,
 * audience and lifetime come from JwtSettings, and all times come from the injected clock.
 */
using System.Security.Claims;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Settings;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace NorsaTia.Services.Implementations;

/// <summary>
/// Issues the JWT that IdentityExtensions validates.
/// </summary>
public class AuthService(IOptions<JwtSettings> jwtSettings, IDateTime time) : IAuthService
{
    public string CreateJwtToken(string userId, string workspaceId = default, TimeSpan? expiresPeriod = default)
    {
        var settings = jwtSettings.Value;
        var now = time.Now;
        // NotBefore equals IssuedAt, so the token is usable at once. Without expiresPeriod the
        // lifetime is TokenExpirationInMinutes: for example, 60 gives a token expiring one hour
        // after now.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(ClaimsPrincipalExtensions.CreateClaims(userId, workspaceId)),
            Issuer = settings.Issuer,
            Audience = settings.Audience,
            IssuedAt = now,
            NotBefore = now,
            Expires = now.Add(expiresPeriod ?? TimeSpan.FromMinutes(settings.TokenExpirationInMinutes)),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(settings.SecretKey),
                SecurityAlgorithms.HmacSha256)
        });
    }
}
