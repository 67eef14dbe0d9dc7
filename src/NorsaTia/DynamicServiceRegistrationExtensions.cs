/*
 * Registers concrete classes from the already-loaded assemblies whose names mention NorsaTia into
 * the service collection, based on marker interfaces. RegisterServicesByLifetime collects the
 * candidate classes once and passes the same array to a transient pass and a scoped pass. Both
 * passes use the same algorithm: a class is registered under every interface it implements that
 * derives from the marker, and a class that implements the marker but has no such interface is
 * registered as itself. RegisterAppSettings separately binds each settings class to the
 * configuration section named after it, by invoking the options Configure extension through
 * reflection.
 */
using System.Reflection;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Infrastructure.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace NorsaTia;

public static class DynamicServiceRegistrationExtensions
{
    /// <summary>
    /// Register service by lifetime, need Micosoft ASP.NET Core
    /// </summary>
    public static IServiceCollection RegisterServicesByLifetime(this IServiceCollection services)
    {
        var transientServiceType = typeof(ITransientService);
        var scopedServiceType = typeof(IScopedService);

        // Only assemblies already loaded into the AppDomain when this runs are seen, and each name
        // must start with NorsaTia, ignoring case. Abstract classes, interfaces and structs are
        // dropped here.
        var allTypes = AppDomain.CurrentDomain.GetAssemblies()
            .Where(w => w.FullName != null && w.FullName.StartsWith("NorsaTia", StringComparison.OrdinalIgnoreCase))
            .SelectMany(s => s.GetTypes())
            .Where(t => t is { IsClass: true, IsAbstract: false })
            .ToArray();

        // Both passes read the same type array, so a class that implements both markers gets a
        // transient and a scoped registration.
        RegisterTransientServices(services, transientServiceType, allTypes);
        RegisterScopedServices(services, scopedServiceType, allTypes);

        return services;
    }

    private static void RegisterTransientServices(IServiceCollection services, Type transientServiceType, Type[] allTypes)
    {
        // Service interfaces are those that extend the marker, excluding the marker itself, so
        // ITransientService is never used as a registration key.
        var interfacesImplementingTransientService = allTypes
            .SelectMany(t => t.GetInterfaces())
            .Where(i => transientServiceType.IsAssignableFrom(i) && i != transientServiceType)
            .Distinct();

        // Pairs each qualifying class with each of its service interfaces. A class implementing IA
        // and IB, both derived from the marker, yields two registrations with the same
        // implementation type.
        var transientPairs = allTypes
            .Where(t => interfacesImplementingTransientService.Any(i => i.IsAssignableFrom(t)))
            .SelectMany(t => t.GetInterfaces(), (t, i) => new { Implementation = t, Service = i })
            .Where(t => interfacesImplementingTransientService.Contains(t.Service))
            .ToArray();

        // Classes that received at least one interface registration are excluded from the
        // self-registration below.
        var interfacesImplementingClassTypeSet = transientPairs.Select(s => s.Implementation).ToHashSet();

        // Example: class Foo : ITransientService with no derived interface is registered as
        // AddTransient(Foo). Class Bar : IBarService, where IBarService : ITransientService, is
        // resolvable only as IBarService.
        var servicesToRegister = allTypes
            .Where(t => transientServiceType.IsAssignableFrom(t) && !interfacesImplementingClassTypeSet.Contains(t));

        foreach (var pair in transientPairs)
        {
            services.AddTransient(pair.Service, pair.Implementation);
        }

        foreach (var type in servicesToRegister)
        {
            services.AddTransient(type);
        }
    }

    /// <summary>
    /// Mirrors RegisterTransientServices step for step, using IScopedService and AddScoped; keep
    /// the two in step when changing either.
    /// </summary>
    private static void RegisterScopedServices(IServiceCollection services, Type scopedServiceType, Type[] allTypes)
    {
        var interfacesImplementingScopedService = allTypes
            .SelectMany(t => t.GetInterfaces())
            .Where(i => scopedServiceType.IsAssignableFrom(i) && i != scopedServiceType)
            .Distinct();

        var scopedPairs = allTypes
            .Where(t => interfacesImplementingScopedService.Any(i => i.IsAssignableFrom(t)))
            .SelectMany(t => t.GetInterfaces(), (t, i) => new { Implementation = t, Service = i })
            .Where(t => interfacesImplementingScopedService.Contains(t.Service))
            .ToArray();

        var interfacesImplementingClassTypeSet = scopedPairs.Select(s => s.Implementation).ToHashSet();

        var servicesToRegister = allTypes
            .Where(t => scopedServiceType.IsAssignableFrom(t) && !interfacesImplementingClassTypeSet.Contains(t));

        foreach (var pair in scopedPairs)
        {
            services.AddScoped(pair.Service, pair.Implementation);
        }

        foreach (var type in servicesToRegister)
        {
            services.AddScoped(type);
        }
    }

    public static IServiceCollection RegisterAppSettings(this IServiceCollection services, IConfiguration config)
    {
        var appSettingsType = typeof(IAppSettings);

        // Interfaces pass the IsAssignableFrom filter but are removed by the class check, so only
        // concrete settings classes reach the loop.
        foreach (var iAppSetting in AppDomain.CurrentDomain
                     .GetAppAssemblies()
                     .SelectMany(s => s.GetTypes())
                     .Where(appSettingsType.IsAssignableFrom)
                     .Where(t => t is { IsClass: true, IsAbstract: false })
                     .Select(t => new
                     {
                         Service = t.GetInterfaces().FirstOrDefault(), Implementation = t
                     })
                     .Where(t => t.Service != null))
        {
            // A class is bound only when the first interface GetInterfaces reports for it derives
            // from IAppSettings; a class whose first reported interface is something else is
            // skipped.
            if (appSettingsType.IsAssignableFrom(iAppSetting.Service))
            {
                // Picks Configure<TOptions>(IServiceCollection, IConfiguration) among the
                // overloads by parameter count and second parameter type, closes it over the
                // settings class, and binds the section named by the simple class name. For
                // example, a class JwtSettings reads section "JwtSettings".
                typeof(OptionsConfigurationServiceCollectionExtensions)
                    .GetMethods()
                    .Where(m => m.Name == "Configure")
                    .Where(m => m.GetParameters().Length == 2)
                    .First(m => m.GetParameters()[1].ParameterType == typeof(IConfiguration))
                    .MakeGenericMethod(iAppSetting.Implementation)
                    .Invoke(null, new object[] { services, config.GetSection(iAppSetting.Implementation.Name)! });
            }
        }

        return services;
    }

    /// <summary>
    /// Matches NorsaTia anywhere in the assembly name, which is looser than the starts-with filter
    /// used for lifetime registration. The list is materialized, so enumeration works on a fixed
    /// snapshot.
    /// </summary>
    private static IEnumerable<Assembly> GetAppAssemblies(this AppDomain appDomain)
    {
        return appDomain.GetAssemblies()
            .Where(w => w.FullName != null && w.FullName.Contains("NorsaTia", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
