/*
 * Checks that FluentScheduler builds jobs through the program's TimeJobFactory, and that a job
 * runs in a scope released after its run, so a second Execute on the same instance throws
 * ObjectDisposedException.
 */
using FluentScheduler;
using Microsoft.Extensions.DependencyInjection;
using NorsaTia.Application.License.Commands.Handlers;
using NorsaTia.Jobs;
using Xunit;

namespace NorsaTia.Tests;

[Collection(AppCollection.Name)]
public class JobsTests(AppFixture app)
{
    [Fact]
    public void The_licence_sync_job_is_made_by_the_program_runs_and_releases_its_scope()
    {
        var factory = app.Services.GetRequiredService<IJobFactory>();
        Assert.IsType<TimeJobFactory>(factory);
        Assert.Same(factory, JobManager.JobFactory);

        var job = factory.GetJobInstance<SyncLicenseCommandHandler>();

        job.Execute();
        Assert.Throws<ObjectDisposedException>(job.Execute);
    }
}
