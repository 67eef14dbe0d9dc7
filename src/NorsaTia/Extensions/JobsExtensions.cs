/*
 * Prepares FluentScheduler jobs for dependency injection. AddJobs registers every job type it
 * finds as transient, along with TimeJobFactory as the job factory. UseJobs must run after the
 * service provider exists: it installs that factory before Initialize, so jobs scheduled by
 * TimerRegistry are created through DI.
 */
using System.Reflection;
using System.Text.Json;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Jobs;
using FluentScheduler;
using Microsoft.AspNetCore.Builder;

namespace NorsaTia.Extensions;

public static class JobsExtensions
{
    public static IServiceCollection AddJobs(
        this IServiceCollection services, IConfiguration config)
    {
        // Both the executing and the entry assembly are scanned. A missing entry assembly
        // contributes no types.
        var types = Assembly.GetExecutingAssembly().GetTypes()
            .Concat(Assembly.GetEntryAssembly()?.GetTypes() ?? Type.EmptyTypes)
            .Where(type =>
            {
                // Matching is by interface name only, so an interface named IJob or IAsyncJob in
                // any namespace qualifies.
                return type.GetInterface("IJob") != null || type.GetInterface("IAsyncJob") != null;
            });

        foreach (var type in types)
        {
            services.AddTransient(type);
        }

        services.AddSingleton<IJobFactory, TimeJobFactory>();

        return services;
    }

    public static void UseJobs(this IApplicationBuilder app, IConfiguration config)
    {
        JobManager.JobFactory = app.ApplicationServices.GetRequiredService<IJobFactory>();

        JobManager.Initialize(new TimerRegistry(config));

        // Job exceptions are serialized to JSON and written to the console, not to Serilog.
        JobManager.JobException += info => Console.WriteLine("An error just happened with a scheduled job: {0}", info.Exception.ToJson());
    }
}
