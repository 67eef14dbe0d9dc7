/*
 * Holds a process-wide service provider that can be set only once, and exposes the current HTTP
 * context and host environment resolved from it; both return null until a provider is assigned.
 */
namespace NorsaTia;

public static class ServicesHelper
{
    private static IServiceProvider? _services;
    public static IServiceProvider? Services
    {
        get => _services;
        set
        {
            // Assigning null while unset leaves the field empty, so only a non-null value locks
            // it.
            if (_services is not null)
            {
                throw new Exception("Can't set once a value has already been set.");
            }

            _services = value;
        }
    }

    public static HttpContext? CurrentHttpContext =>
        (_services?.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor)?.HttpContext;
    public static IHostEnvironment? HostingEnvironment =>
        _services?.GetService(typeof(IHostEnvironment)) as IHostEnvironment;
}
