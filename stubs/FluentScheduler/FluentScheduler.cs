// Stand-in for the FluentScheduler package (in-process job scheduling), which is not served here.
// It holds only what NorsaTia uses: IJob, IJobFactory, Registry.Schedule<T>() with NonReentrant().ToRunNow().AndEvery(n).Days(),
// and JobManager (JobFactory, Initialize, JobException). Each schedule runs on a System.Threading.Timer.
namespace FluentScheduler;

public interface IJob
{
    void Execute();
}

public interface IJobFactory
{
    IJob GetJobInstance<T>() where T : IJob;
}

public class JobExceptionInfo(string name, Exception exception)
{
    public string Name { get; } = name;

    public Exception Exception { get; } = exception;
}

public class Registry
{
    internal List<Schedule> Schedules { get; } = [];

    public Schedule Schedule<T>() where T : IJob
    {
        var schedule = new Schedule(typeof(T).Name, () => JobManager.JobFactory.GetJobInstance<T>());
        Schedules.Add(schedule);
        return schedule;
    }
}

public class Schedule(string name, Func<IJob> createJob)
{
    private int _running;

    internal TimeSpan DueTime { get; private set; } = Timeout.InfiniteTimeSpan;

    internal TimeSpan Interval { get; set; } = Timeout.InfiniteTimeSpan;

    internal bool Reentrant { get; private set; } = true;

    public Schedule NonReentrant()
    {
        Reentrant = false;
        return this;
    }

    public RunNowUnit ToRunNow()
    {
        DueTime = TimeSpan.Zero;
        return new RunNowUnit(this);
    }

    internal void Run()
    {
        if (!Reentrant && Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            createJob().Execute();
        }
        catch (Exception e)
        {
            JobManager.RaiseJobException(name, e);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }
}

public class RunNowUnit(Schedule schedule)
{
    public TimeUnit AndEvery(int interval) => new(schedule, interval);
}

public class TimeUnit(Schedule schedule, int interval)
{
    public void Days() => schedule.Interval = TimeSpan.FromDays(interval);
}

public static class JobManager
{
    private static readonly List<Timer> Timers = [];

    /// <summary>
    /// Left unset, this stub's factory is null, so every run fails and reaches JobException.
    /// FluentScheduler itself falls back to creating the job through its parameterless constructor.
    /// </summary>
    public static IJobFactory JobFactory { get; set; } = null!;

    public static event Action<JobExceptionInfo>? JobException;

    public static void Initialize(params Registry[] registries)
    {
        foreach (var schedule in registries.SelectMany(registry => registry.Schedules))
        {
            lock (Timers) Timers.Add(new Timer(_ => schedule.Run(), null, schedule.DueTime, schedule.Interval));
        }
    }

    internal static void RaiseJobException(string name, Exception exception) =>
        JobException?.Invoke(new JobExceptionInfo(name, exception));
}
