using NorsaTia.Application.License.Commands.Handlers;
using FluentScheduler;
using Microsoft.Extensions.Configuration;

namespace NorsaTia.Jobs;

/// <summary>
/// The scheduled jobs: the licence is synchronised at start and then once a day.
/// </summary>
public class TimerRegistry : Registry
{
    public TimerRegistry(IConfiguration config)
    {
        // NonReentrant means a run doesn't start while the previous one is still running.
        Schedule<SyncLicenseCommandHandler>().NonReentrant().ToRunNow().AndEvery(1).Days();
    }
}
