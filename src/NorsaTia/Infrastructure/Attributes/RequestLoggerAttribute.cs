using Microsoft.Extensions.Logging;

namespace NorsaTia.Infrastructure.Attributes;

/// <summary>
/// Turns the request log of a MediatR request on or off.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class RequestLoggerAttribute(bool enable = true) : Attribute
{
    /// <summary>
    /// Defaults to true, so the attribute with no argument turns the log on.
    /// </summary>
    public bool Enable { get; } = enable;
}

/// <summary>
/// Sets how a long-running MediatR request is logged.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class RequestPerformanceLoggerAttribute : Attribute
{
    public bool Enable { get; set; } = true;

    /// <summary>
    /// Default 3000, with Warning as the default level below.
    /// </summary>
    public int Threshold { get; set; } = 3000;

    public LogLevel LogLevel { get; set; } = LogLevel.Warning;
}
