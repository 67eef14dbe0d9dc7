/*
 * Times each MediatR request around its handler and logs it as a long-running request when the
 * elapsed time exceeds a per-type threshold. Settings come from RequestPerformanceLoggerAttribute
 * on the request type, read once by reflection and cached in a static dictionary; without the
 * attribute the defaults are enabled, 3000 ms and Warning. The log entry carries the type name,
 * elapsed milliseconds, current user id and the request object.
 */
using System.Diagnostics;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Attributes;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace NorsaTia.Behaviours;

[ServiceOrder(-1)]
public class RequestPerformanceBehavior<TRequest, TResponse>(ICurrentUserService currentUserService, ILogger<TRequest> logger) : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private ICurrentUserService _currentUserService = currentUserService;
    private ILogger<TRequest> _logger = logger;
    private static readonly ConcurrentDictionary<Type, (bool enableLogger, int logThreshold, LogLevel logLevel)> dict = new ();

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        var requestType = typeof(TRequest);
        bool enableLogger = true;
        int logThreshold = 3000;
        var logLevel = LogLevel.Warning;
        
        if (!dict.ContainsKey(requestType))
        {
            var attribute = requestType.GetCustomAttributes(typeof(RequestPerformanceLoggerAttribute), false).FirstOrDefault() as RequestPerformanceLoggerAttribute;
            if (attribute != null)
            {
                enableLogger = attribute.Enable;
                logThreshold = attribute.Threshold;
                logLevel = attribute.LogLevel;
            }
            
            // Two concurrent first calls for the same type may both read the attribute; both
            // compute the same values, so either write leaves the same entry.
            dict.AddOrUpdate(requestType, (enableLogger, logThreshold, logLevel), (_, _) => (enableLogger, logThreshold, logLevel));
        }
        else
        {
            var (enable, threshold, level) = dict[requestType];
            enableLogger = enable;
            logThreshold = threshold;
            logLevel = level;
        }

        // Disabled types skip the stopwatch and go straight to the handler.
        if (!enableLogger)
            return await next();
        
        var sw = new Stopwatch();
        sw.Start();

        var response = await next();

        sw.Stop();

        var elapsedMilliseconds = sw.ElapsedMilliseconds;
        
        // The comparison is strict: with the default 3000 threshold, a request taking exactly 3000
        // ms returns silently and one taking 3001 ms is logged.
        if (elapsedMilliseconds <= logThreshold) 
            return response;

        var name = requestType.Name;
        var userId = _currentUserService.CurrentUserId;

        // The arguments fill the Name, ElapsedMilliseconds, UserId and Request placeholders of the
        // message template in that order.
        Log(logLevel, name, elapsedMilliseconds, userId, request);
        

        return response;
    }
    
    /// <summary>
    /// Chooses the logger method matching the configured level; None and any value not listed fall
    /// back to Information, so a configured None still produces a log entry.
    /// </summary>
    private void Log(LogLevel level, params object[] args)
    {
        switch (level)
        {
            case LogLevel.Information:
                _logger.LogInformation("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            case LogLevel.Error:
                _logger.LogError("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            case LogLevel.Warning:
                _logger.LogWarning("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            case LogLevel.Debug:
                _logger.LogDebug("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            case LogLevel.Critical:
                _logger.LogCritical("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            case LogLevel.Trace:
                _logger.LogTrace("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            case LogLevel.None:
            default:
                _logger.LogInformation("Long Running Request: {Name} ({ElapsedMilliseconds} milliseconds) {@UserId} {@Request}", args);
                break;
            
        }
        
    }
}
