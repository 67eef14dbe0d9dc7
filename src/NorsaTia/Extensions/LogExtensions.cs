/*
 * Configures the global Serilog logger and provides hooks for request logging. AddSerilog builds a
 * console sink and an optional rolling file sink, then replaces Log.Logger. EnrichFromRequest adds
 * request details to each request's diagnostic context. GetLevel builds a level selector:
 * exceptions and 5xx responses are classified by CustomGetLevel, listed endpoints get a chosen
 * trace level, and everything else logs at Information.
 */
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.LoggingPolices;
using Microsoft.AspNetCore.Http;
using Serilog;
using Serilog.AspNetCore;
using Serilog.Events;

namespace NorsaTia.Extensions;

public static class LogExtensions
{
    public static void AddSerilog(this IConfiguration configuration, string appName)
    {
        // Any non-blank value other than "false" (case-insensitive) turns file logging on, so
        // "yes" and "0" both enable it, while a missing key disables it.
        bool logToFile = configuration["LogToFiles"].IsNotNullAndWhiteSpace()
                         && !string.Equals(configuration["LogToFiles"], "false", StringComparison.OrdinalIgnoreCase);
        const LogEventLevel logEventLevel = LogEventLevel.Information;

        // Microsoft sources log at Information, while ASP.NET Core and Semantic Kernel are raised
        // to Warning to cut framework noise.
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(logEventLevel)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Information)
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.SemanticKernel", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("App Name", appName)
            .Destructure.With<IgnoreUserDestructuringPolicy>()
            .Destructure.With<PasswordMaskingDestructuringPolicy>()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

        if (logToFile)
        {
            // The sink accepts Verbose, but the logger minimum of Information still filters first.
            // Each file rolls daily or at 52428800 bytes (50 MiB). A null retention limit keeps
            // every old file, and buffering means entries can reach disk with a delay.
            loggerConfiguration.WriteTo.File(
                path: "logs/log.txt",
                LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 52428800,
                buffered: true,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: null);
        }

        Log.Logger = loggerConfiguration.CreateLogger();
    }

    /// <summary>
    /// The signature matches Serilog's request-logging enrichment callback. QueryString and
    /// EndpointName are set only when present.
    /// </summary>
    public static void EnrichFromRequest(IDiagnosticContext diagnosticContext, HttpContext httpContext)
    {
        HttpRequest request = httpContext.Request;

        diagnosticContext.Set("Host", request.Host);
        diagnosticContext.Set("Protocol", request.Protocol);
        diagnosticContext.Set("Scheme", request.Scheme);

        if (request.QueryString.HasValue)
        {
            diagnosticContext.Set("QueryString", request.QueryString.Value);
        }

        // This is the response content type, which may be null when nothing set it.
        diagnosticContext.Set("ContentType", httpContext.Response.ContentType);

        var endpoint = httpContext.GetEndpoint();
        if (endpoint is not null)
        {
            diagnosticContext.Set("EndpointName", endpoint.DisplayName);
        }
    }

    /// <summary>
    /// Only reached from GetLevel when IsError is true. Not-found, precondition and validation
    /// exceptions are demoted to Debug, and any other exception is logged at Error. With no
    /// exception the status is 500 or above here, so the result is Error.
    /// </summary>
    private static LogEventLevel CustomGetLevel(HttpContext ctx, double _, Exception? ex)
    {
        if (ex != null)
        {
            return ex switch
            {
                NotFoundException or PreconditionException or ValidationException => LogEventLevel.Debug,
                _ => LogEventLevel.Error
            };
        }

        if (ctx.Response.StatusCode <= 499)
        {
            return LogEventLevel.Debug;
        }

        return LogEventLevel.Error;
    }

    /// <summary>
    /// Requires at least one endpoint name, and an empty array also throws. For GetLevel(Verbose,
    /// "Health"): a 200 on endpoint "Health" logs at Verbose, a 200 elsewhere at Information, a 503
    /// at Error, and a NotFoundException at Debug.
    /// </summary>
    public static Func<HttpContext, double, Exception?, LogEventLevel>
        GetLevel(LogEventLevel traceLevel, params string[] traceEndPointNames)
    {
        if (traceEndPointNames == null || traceEndPointNames.Length == 0)
        {
            throw new ArgumentNullException(nameof(traceEndPointNames));
        }

        return (ctx, d, ex) => IsError(ctx, ex) ? CustomGetLevel(ctx, d, ex)
               : IsTraceEndpoint(ctx, traceEndPointNames) ? traceLevel
               : LogEventLevel.Information;
    }

    /// <summary>
    /// Any exception, or any status above 499, counts as an error.
    /// </summary>
    private static bool IsError(HttpContext ctx, Exception? ex) =>
        ex != null || ctx.Response.StatusCode > 499;

    /// <summary>
    /// Compares each name with the endpoint DisplayName, ignoring case. A request with no resolved
    /// endpoint never matches.
    /// </summary>
    private static bool IsTraceEndpoint(HttpContext ctx, string[] traceEndpoints)
    {
        var endpoint = ctx.GetEndpoint();
        
        if (endpoint != null)
        {
            for (int i = 0; i < traceEndpoints.Length; ++i)
            {
                if (string.Equals(traceEndpoints[i], endpoint.DisplayName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
