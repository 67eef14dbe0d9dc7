using FluentScheduler;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Jobs;

/// <summary>
/// Creates each run of a scheduled job in a scope of its own.
/// </summary>
public class TimeJobFactory(IServiceProvider provider) : IJobFactory
{
    public IJob GetJobInstance<T>() where T : IJob => provider.CreateScope().ServiceProvider.GetRequiredService<T>();
}
