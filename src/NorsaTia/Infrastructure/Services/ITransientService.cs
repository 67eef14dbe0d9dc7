namespace NorsaTia.Infrastructure.Services;

/// <summary>
/// Marks a service that RegisterServicesByLifetime registers as transient.
/// </summary>
public interface ITransientService
{
}

/// <summary>
/// Marks a service that RegisterServicesByLifetime registers as scoped.
/// </summary>
public interface IScopedService
{
}
