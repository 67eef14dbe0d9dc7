// Stand-in for the Lib.AspNetCore.ServerSentEvents package (Server-Sent Events for ASP.NET Core), which is not served here.
// The endpoint (MapServerSentEvents), its options and authorization, and the DI registration NorsaTia calls.
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Lib.AspNetCore.ServerSentEvents;

/// <summary>Who may open the event stream; an empty instance (<see cref="Default"/>) means any authenticated user.</summary>
public class ServerSentEventsAuthorization : IAuthorizeData
{
    public static ServerSentEventsAuthorization Default => new();

    public string? Policy { get; set; }

    public string? Roles { get; set; }

    public string? AuthenticationSchemes { get; set; }
}

/// <summary>Options of one event-stream endpoint.</summary>
public class ServerSentEventsOptions
{
    /// <summary>When set, the request must pass it (401 without an authenticated user, 403 when not allowed).</summary>
    public ServerSentEventsAuthorization? Authorization { get; set; }

    /// <summary>Called with the response before the stream starts, to add headers.</summary>
    public Action<HttpResponse>? OnPrepareAccept { get; set; }
}

internal sealed class ServerSentEventsMiddleware<TServerSentEventsService>
    where TServerSentEventsService : ServerSentEventsService
{
    private readonly RequestDelegate _next;
    private readonly ServerSentEventsOptions _options;

    public ServerSentEventsMiddleware(RequestDelegate next, ServerSentEventsOptions options)
    {
        _next = next;
        _options = options;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!HttpMethods.IsGet(context.Request.Method))
        {
            await _next(context);
            return;
        }

        if (_options.Authorization is not null && !await AuthorizeAsync(context, _options.Authorization))
        {
            return;
        }

        IServiceProvider services = context.RequestServices;
        var service = services.GetRequiredService<TServerSentEventsService>();
        // A service built without options (parameterless constructor) uses the options registered for its type.
        ServerSentEventsServiceOptions<ServerSentEventsService> serviceOptions = service.Options
            ?? services.GetService<IOptions<ServerSentEventsServiceOptions<TServerSentEventsService>>>()?.ToBaseServerSentEventsServiceOptions().Value
            ?? new ServerSentEventsServiceOptions<ServerSentEventsService>();

        HttpResponse response = context.Response;
        CancellationToken stopping = services.GetService<IHostApplicationLifetime>()?.ApplicationStopping ?? CancellationToken.None;
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);

        response.StatusCode = StatusCodes.Status200OK;
        response.ContentType = "text/event-stream";
        _options.OnPrepareAccept?.Invoke(response);
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();

        var client = new ServerSentEventsClient(context.User, response, connection.Token);
        service.AddClient(client);
        try
        {
            serviceOptions.OnClientConnected?.Invoke(service, new ServerSentEventsClientConnectedArgs(context.Request, client));

            // Sends the headers (and the retry interval) now, so the browser sees the stream open before the first event;
            // the client is already registered and in its groups, so what is sent from then on reaches it.
            await client.SendAsync(serviceOptions.ReconnectInterval is uint reconnectInterval
                ? Encoding.UTF8.GetBytes($"retry: {reconnectInterval}\n\n")
                : []);

            try
            {
                await Task.Delay(Timeout.Infinite, connection.Token);
            }
            catch (OperationCanceledException)
            {
                // The client went away or the application is stopping.
            }
        }
        finally
        {
            await client.DisconnectAsync();
            service.RemoveClient(client);
            serviceOptions.OnClientDisconnected?.Invoke(service, new ServerSentEventsClientDisconnectedArgs(context.Request, client));
        }
    }

    private static async Task<bool> AuthorizeAsync(HttpContext context, ServerSentEventsAuthorization authorization)
    {
        IServiceProvider services = context.RequestServices;
        var policyProvider = services.GetService<IAuthorizationPolicyProvider>();
        var policyEvaluator = services.GetService<IPolicyEvaluator>();

        if (policyProvider is null || policyEvaluator is null)
        {
            // No authorization services registered: check the user the pipeline has already set.
            if (!string.IsNullOrEmpty(authorization.Policy))
            {
                throw new InvalidOperationException(
                    $"The event stream requires policy '{authorization.Policy}', but authorization services are not registered (call AddAuthorization).");
            }

            if (context.User.Identity?.IsAuthenticated != true)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return false;
            }

            string[] roles = SplitList(authorization.Roles);
            if (roles.Length > 0 && !roles.Any(context.User.IsInRole))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return false;
            }

            return true;
        }

        AuthorizationPolicy? policy = await AuthorizationPolicy.CombineAsync(policyProvider, [authorization]);
        if (policy is null)
        {
            return true;
        }

        AuthenticateResult authentication = await policyEvaluator.AuthenticateAsync(policy, context);
        PolicyAuthorizationResult result = await policyEvaluator.AuthorizeAsync(policy, authentication, context, resource: null);
        if (result.Succeeded)
        {
            return true;
        }

        var schemes = services.GetService<IAuthenticationSchemeProvider>();
        if (result.Challenged)
        {
            if (policy.AuthenticationSchemes.Count > 0)
            {
                foreach (string scheme in policy.AuthenticationSchemes)
                {
                    await context.ChallengeAsync(scheme);
                }
            }
            else if (schemes is not null && await schemes.GetDefaultChallengeSchemeAsync() is not null)
            {
                await context.ChallengeAsync();
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            }
        }
        else
        {
            if (policy.AuthenticationSchemes.Count > 0)
            {
                foreach (string scheme in policy.AuthenticationSchemes)
                {
                    await context.ForbidAsync(scheme);
                }
            }
            else if (schemes is not null && await schemes.GetDefaultForbidSchemeAsync() is not null)
            {
                await context.ForbidAsync();
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        }

        return false;
    }

    private static string[] SplitList(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

public static class ServerSentEventsServiceCollectionExtensions
{
    /// <summary>Registers <see cref="ServerSentEventsService"/> (also as <see cref="IServerSentEventsService"/>) and its options.</summary>
    public static IServiceCollection AddServerSentEvents(
        this IServiceCollection services,
        Action<ServerSentEventsServiceOptions<ServerSentEventsService>> configureOptions)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureOptions);

        services.Configure(configureOptions);
        services.TryAddSingleton<ServerSentEventsService>();
        services.TryAddSingleton<IServerSentEventsService>(sp => sp.GetRequiredService<ServerSentEventsService>());
        return services;
    }

    /// <summary>
    /// Registers <typeparamref name="TServerSentEventsService"/> as a singleton, reachable both as itself
    /// (what MapServerSentEvents resolves) and as <typeparamref name="TIServerSentEventsService"/>.
    /// </summary>
    public static IServiceCollection AddServerSentEvents<TIServerSentEventsService, TServerSentEventsService>(this IServiceCollection services)
        where TIServerSentEventsService : class, IServerSentEventsService
        where TServerSentEventsService : ServerSentEventsService, TIServerSentEventsService
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddOptions();
        if (typeof(TServerSentEventsService) != typeof(ServerSentEventsService))
        {
            // Options left unset for the derived service take what AddServerSentEvents(options => ...) configured.
            services.AddSingleton<IConfigureOptions<ServerSentEventsServiceOptions<TServerSentEventsService>>>(sp =>
                new ConfigureOptions<ServerSentEventsServiceOptions<TServerSentEventsService>>(options =>
                {
                    var baseOptions = sp.GetRequiredService<IOptions<ServerSentEventsServiceOptions<ServerSentEventsService>>>().Value;
                    options.ReconnectInterval ??= baseOptions.ReconnectInterval;
                    options.OnClientConnected ??= baseOptions.OnClientConnected;
                    options.OnClientDisconnected ??= baseOptions.OnClientDisconnected;
                }));
        }

        services.TryAddSingleton<TServerSentEventsService>();
        services.TryAddSingleton<TIServerSentEventsService>(sp => sp.GetRequiredService<TServerSentEventsService>());
        return services;
    }
}

public static class ServerSentEventsApplicationBuilderExtensions
{
    /// <summary>
    /// Serves a <c>text/event-stream</c> at <paramref name="pathMatch"/> for GET requests; each request becomes a client of the
    /// <typeparamref name="TServerSentEventsService"/> resolved from DI until the request ends.
    /// </summary>
    public static IApplicationBuilder MapServerSentEvents<TServerSentEventsService>(
        this IApplicationBuilder app,
        PathString pathMatch,
        ServerSentEventsOptions serverSentEventsOptions)
        where TServerSentEventsService : ServerSentEventsService
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(serverSentEventsOptions);

        return app.Map(pathMatch, branch => branch.UseMiddleware<ServerSentEventsMiddleware<TServerSentEventsService>>(serverSentEventsOptions));
    }
}
