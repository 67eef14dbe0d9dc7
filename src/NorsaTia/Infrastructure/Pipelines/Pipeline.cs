using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Infrastructure.Pipelines;

/// <summary>
/// A step of a <see cref="Pipeline{TContext}"/>: it does its work and calls <c>next</c> to go on, or returns to stop.
/// </summary>
public interface IPipelineStep<in TContext>
{
    Task InvokeAsync(TContext context, Func<Task> next);
}

/// <summary>
/// Runs the added steps in order, each resolved from the service provider, then <see cref="ExecuteCoreAsync"/>.
/// </summary>
public abstract class Pipeline<TContext>(IServiceProvider serviceProvider)
{
    /// <summary>
    /// Runs in the order the steps were added.
    /// </summary>
    private readonly List<Type> _steps = [];

    protected IServiceProvider ServiceProvider { get; } = serviceProvider;

    public Pipeline<TContext> AddStep<TStep>() where TStep : IPipelineStep<TContext>
    {
        _steps.Add(typeof(TStep));
        return this;
    }

    public Task ExecuteAsync(TContext context) => InvokeAsync(context, 0);

    /// <summary>
    /// With no steps, ExecuteCoreAsync runs directly.
    /// </summary>
    private Task InvokeAsync(TContext context, int index)
    {
        if (index == _steps.Count)
        {
            return ExecuteCoreAsync(context);
        }

        // Resolves each step anew on every run. An unregistered type is constructed with its
        // constructor arguments taken from the provider.
        var step = (IPipelineStep<TContext>)ActivatorUtilities.GetServiceOrCreateInstance(ServiceProvider, _steps[index]);
        // A step that skips next stops the later steps and the core, and calling it twice runs
        // them twice.
        return step.InvokeAsync(context, () => InvokeAsync(context, index + 1));
    }

    protected abstract Task ExecuteCoreAsync(TContext context);
}
