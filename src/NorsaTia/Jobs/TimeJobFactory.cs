using FluentScheduler;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Jobs;

/// <summary>
/// Creates each run of a scheduled job in a scope of its own, released when the run ends.
/// </summary>
public class TimeJobFactory(IServiceProvider provider) : IJobFactory
{
    /// <summary>
    /// The scope opens when the instance is requested.
    /// </summary>
    public IJob GetJobInstance<T>() where T : IJob => new ScopedJob<T>(provider.CreateScope());

    private class ScopedJob<T>(IServiceScope scope) : IJob where T : IJob
    {
        public void Execute()
        {
            // The scope is disposed even when the job throws. T must be registered, or
            // GetRequiredService throws.
            using (scope) scope.ServiceProvider.GetRequiredService<T>().Execute();
        }
    }
}
