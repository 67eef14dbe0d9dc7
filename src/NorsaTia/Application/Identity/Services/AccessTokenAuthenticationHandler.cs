/*
 * Authenticates requests by an API key sent in the X-Api-Key header. The key is looked up in
 * UserAccessTokens, and on a match a principal is built from the stored user and workspace ids. A
 * missing or empty header yields NoResult, so other schemes may still authenticate the request. A
 * key that is present but not found yields Fail.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using NorsaTia.Data;
using NorsaTia.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NorsaTia.Application.Identity.Services;

public class AccessTokenAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly ApplicationDbContext _dbContext;
    private readonly ILogger<AccessTokenAuthenticationHandler> _logger;

    public AccessTokenAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        ApplicationDbContext dbContext)
        : base(options, logger, encoder)
    {
        _dbContext = dbContext;
        _logger = logger.CreateLogger<AccessTokenAuthenticationHandler>();
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("X-Api-Key", out var tokenHeaderValue))
        {
            return AuthenticateResult.NoResult();
        }

        // When the header is repeated, only its first value is used.
        var token = tokenHeaderValue.FirstOrDefault();
        if (string.IsNullOrEmpty(token))
        {
            return AuthenticateResult.NoResult();
        }

        // The token must equal a stored token exactly; no trimming or prefix handling is done.
        var apiKey = await _dbContext.UserAccessTokens.Where(w => w.Token == token).FirstOrDefaultAsync();
        if (apiKey == null)
        {
            return AuthenticateResult.Fail("Invalid or expired token");
        }

        var claimsPrincipal = ClaimsPrincipalExtensions.CreatePrincipal(apiKey.UserId, apiKey.WorkspaceId);
        // The ticket carries this handler's scheme name, so anything bound to that scheme sees the
        // principal.
        var ticket = new AuthenticationTicket(claimsPrincipal, this.Scheme.Name);
        return AuthenticateResult.Success(ticket);
    }
}
