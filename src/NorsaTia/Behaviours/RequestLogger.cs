/*
 * Writes an information log entry with the request type name and the structured request object
 * before each MediatR request is handled, unless the request type has a RequestLoggerAttribute
 * whose Enable is false.
 */
using NorsaTia.Infrastructure.Attributes;
using Microsoft.Extensions.Logging;
using MediatR.Pipeline;
using System.Collections.Concurrent;

namespace NorsaTia.Behaviours;

public class RequestLogger<TRequest>(ILogger<TRequest> logger) : IRequestPreProcessor<TRequest>
{
    private ILogger<TRequest> _logger = logger;
    /// <summary>
    /// Caches the attribute lookup per request type; because the field is static in a generic
    /// class, each closed RequestLogger&lt;T&gt; gets its own dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> dict = new ();
    
    public Task Process(TRequest request, CancellationToken cancellationToken)
    {
        var requestType = typeof(TRequest);
        bool enableLogger = true;
        
        var ok = dict.TryGetValue(requestType, out var v);
        if (!ok)
        {
            var attribute = requestType.GetCustomAttributes(typeof(RequestLoggerAttribute), false).FirstOrDefault() as RequestLoggerAttribute;
            if (attribute != null)
            {
                enableLogger = attribute.Enable;
            }
            
            dict.AddOrUpdate(requestType, enableLogger, (_, _) => enableLogger);
        }
        else
        {
            enableLogger = v; 
        }

        if (!enableLogger)
            return Task.CompletedTask;

        var name = typeof(TRequest).Name;

        _logger.LogInformation("Request: {Name} {@Request}", name, request);

        return Task.CompletedTask;
    }
}
