/*
 * Sets up ASP.NET Core Identity on the EF Core store and a composite authentication pipeline for
 * requests. AddIdentity applies the account and password rules, then calls AddJwtAuthentication.
 * That method reads JwtSettings from configuration and registers "SmartScheme", a policy scheme
 * that sends each request to one of three handlers based on its headers: the API-key handler, the
 * external-user handler or JWT bearer. The JWT handler accepts a token from the Authorization
 * header or from the "token" cookie, and reports challenge and forbidden results by throwing
 * IdentityException.
 */
using System.Net;
using System.Security.Claims;
using NorsaTia.Application.Identity.Services;
using NorsaTia.Data;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Infrastructure.Identity;
using NorsaTia.Infrastructure.Settings;
using NorsaTia.LoggingPolices;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Serilog;
using Serilog.Events;

namespace NorsaTia.Extensions;

public static class IdentityExtensions
{
    internal static IServiceCollection AddIdentity(
        this IServiceCollection services,
        IConfiguration config)
    {
        // Clearing the inbound map keeps claim types exactly as written in the token, so "sub"
        // stays "sub" instead of being rewritten to a long URI claim type.
        JsonWebTokenHandler.DefaultInboundClaimTypeMap.Clear();

        services
            .AddIdentity<ApplicationUser, ApplicationRole>(options =>
            {
                // Keys used by the Identity stores are capped at 128 characters.
                options.Stores.MaxLengthForKeys = 128;
                // Sign-in is refused until the account has been confirmed.
                options.SignIn.RequireConfirmedAccount = true;
                // Length is the only password rule enforced, so a password such as "abcdef" is
                // accepted.
                options.Password.RequiredLength = 6;
                options.Password.RequireDigit = false;
                options.Password.RequireLowercase = false;
                options.Password.RequireNonAlphanumeric = false;
                options.Password.RequireUppercase = false;
                options.User.RequireUniqueEmail = true;
            })
            .AddEntityFrameworkStores<ApplicationDbContext>()
            .AddDefaultTokenProviders();;

        // AddIdentity sets its own default schemes. The SmartScheme defaults are configured after
        // it, so they are applied later and take precedence.
        AddJwtAuthentication(services);

        return services;
    }

    private static void AddJwtAuthentication(this IServiceCollection services)
    {
        // The settings are bound here at registration time because the signing key, issuer and
        // audience are needed to build the validation parameters below.
        JwtSettings jwtSettings = services.GetOptions<JwtSettings>(nameof(JwtSettings));

        services.AddAuthentication(authentication =>
        {
            // Both defaults point at the policy scheme, which only forwards to the real handler
            // chosen by the selector.
            authentication.DefaultAuthenticateScheme = "SmartScheme";
            authentication.DefaultChallengeScheme = "SmartScheme";
        })
        .AddPolicyScheme("SmartScheme", "Authorization Bearer or Custom Guid Token", options =>
        {
            // The checks run in order, so an X-Api-Key header wins even when an Authorization
            // header is also present.
            options.ForwardDefaultSelector = context =>
            {
                if (context.Request.Headers.ContainsKey("X-Api-Key"))
                {
                    return "AccessToken";
                }

                // This is the first Authorization value, or null when the header is absent.
                string? type = context.Request.Headers.Authorization.FirstOrDefault();
                // The prefix check ignores case. "Bearer ex-123" goes to the external-user scheme,
                // while "Bearer eyJ..." falls through to JWT.
                if (type.IsNotNullAndWhiteSpace() && (type!.StartsWith("Bearer ex-", StringComparison.OrdinalIgnoreCase)))
                {
                    return ExternalUserAuthenticationOptions.DefaultScheme;
                }

                // Requests with no usable header also land here, so a token supplied only in the
                // cookie can still be read.
                return JwtBearerDefaults.AuthenticationScheme;
            };
        })
        .AddScheme<ExternalUserAuthenticationOptions, ExternalUserAuthenticationHandler>(ExternalUserAuthenticationOptions.DefaultScheme, null)
        .AddScheme<AuthenticationSchemeOptions, AccessTokenAuthenticationHandler>("AccessToken", null)
        .AddJwtBearer(bearer =>
        {
            // ClockSkew of zero rejects a token the moment it expires, with no grace period. The
            // issuer, the audience and the signature are all checked against JwtSettings.
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,

                IssuerSigningKey = new SymmetricSecurityKey(jwtSettings.SecretKey),

                ValidateIssuer = true,
                ValidIssuer = jwtSettings.Issuer,

                ValidateAudience = true,
                ValidAudience = jwtSettings.Audience,

                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero
            };

            bearer.TokenValidationParameters = tokenValidationParameters;
            bearer.ForwardSignIn = "/login";
            bearer.ForwardSignOut = "/logout";

            bearer.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    string? token = context.Request.Headers["Authorization"].FirstOrDefault();

                    // A header of 7 characters or fewer, for example "Bearer " with nothing after
                    // it, counts as missing, and the "token" cookie is tried instead.
                    if (token.IsNullOrWhiteSpace() || token!.Length <= 7)
                    {
                        token = context.Request.Cookies["token"];
                    }

                    // A cookie value is stripped too if it starts with "Bearer".
                    if (!token.IsNullOrWhiteSpace() && token!.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase))
                    {
                        // "Bearer+" has 7 characters, so this drops the scheme word and the one
                        // separator after it: "Bearer abc" becomes "abc".
                        token = token[$"{JwtBearerDefaults.AuthenticationScheme}+".Length..];
                    }

                    // If this is null or empty, JwtBearerHandler falls back to reading the
                    // Authorization header itself.
                    context.Token = token;

                    return Task.CompletedTask;
                },
                OnChallenge = context =>
                {
                    // HandleResponse suppresses the default 401 response and its WWW-Authenticate
                    // header. The thrown exception then carries the 401 status instead, but only
                    // while the response has not started.
                    context.HandleResponse();

                    if (!context.Response.HasStarted)
                    {
                        throw new IdentityException("Authentication Failed!", statusCode: HttpStatusCode.Unauthorized);
                    }
                    
                    return Task.CompletedTask;
                },
                OnForbidden = context
                    => throw new IdentityException(
                        context.HttpContext.RequestServices.GetRequiredService<IStringLocalizer>()[
                            "You are not authorized to access this resource."], statusCode: HttpStatusCode.Forbidden),
                
                OnAuthenticationFailed = c =>
                {
                    // A failed token yields no result and an empty anonymous principal, so the
                    // request continues unauthenticated. Endpoints that need authentication then
                    // reach OnChallenge.
                    c.NoResult();
                    c.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity());
                    return Task.CompletedTask;
                },
            };
        });
    }

    /// <summary>
    /// Builds a throwaway provider from the registrations made so far, resolves IConfiguration from
    /// it and binds the named section onto a new T. A missing section leaves T's defaults in place,
    /// and the provider is disposed before returning.
    /// </summary>
    public static T GetOptions<T>(this IServiceCollection services, string sectionName)
        where T : new()
    {
        using ServiceProvider serviceProvider = services.BuildServiceProvider();
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();
        var section = configuration.GetSection(sectionName);
        var options = new T();
        section.Bind(options);
        return options;
    }
}
