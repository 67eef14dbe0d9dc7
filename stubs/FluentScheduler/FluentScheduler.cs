// Stand-in for the FluentScheduler package (in-process job scheduling), which is not served here.
// It holds only what NorsaTia uses: IJob, IJobFactory, Registry with Schedule<T>() and its fluent interval,
// and JobManager (JobFactory, Initialize, JobException, Stop). Jobs run on System.Threading.Timer.
namespace FluentScheduler;

/// <summary>A job the scheduler runs.</summary>
public interface IJob
{
    void Execute();
}

/// <summary>Makes the job instance for each run.</summary>
public interface IJobFactory
{
    IJob GetJobInstance<T>() where T : IJob;
}

/// <summary>What <see cref="JobManager.JobException"/> reports when a run throws.</summary>
public class JobExceptionInfo
{
    public JobExceptionInfo(string name, Exception exception)
    {
        Name = name;
        Exception = exception;
    }

    public string Name { get; }

    public Exception Exception { get; }
}

/// <summary>A set of schedules; subclass it and call <see cref="Schedule{T}"/> in the constructor.</summary>
public class Registry
{
    internal List<Schedule> Schedules { get; } = [];

    /// <summary>Schedules the job <typeparamref name="T"/>, made through <see cref="JobManager.JobFactory"/> at each run.</summary>
    public Schedule Schedule<T>() where T : IJob
    {
        var schedule = new Schedule(typeof(T).Name, () => JobManager.JobFactory.GetJobInstance<T>());
        Schedules.Add(schedule);
        return schedule;
    }
}

/// <summary>When and how one job runs.</summary>
public class Schedule
{
    internal Schedule(string name, Func<IJob> createJob)
    {
        Name = name;
        CreateJob = createJob;
    }

    internal string Name { get; }

    internal Func<IJob> CreateJob { get; }

    internal bool RunNow { get; private set; }

    internal bool Reentrant { get; private set; } = true;

    internal TimeSpan? Interval { get; set; }

    /// <summary>Skips a run while the previous run of this job is still going.</summary>
    public Schedule NonReentrant()
    {
        Reentrant = false;
        return this;
    }

    /// <summary>Runs the job as soon as the scheduler starts; chain <see cref="RunNowUnit.AndEvery"/> to repeat it.</summary>
    public RunNowUnit ToRunNow()
    {
        RunNow = true;
        return new RunNowUnit(this);
    }

    /// <summary>Runs the job every <paramref name="interval"/> units, the first time one interval after the start.</summary>
    public TimeUnit ToRunEvery(int interval) => new(this, interval);
}

/// <summary>Returned by <see cref="Schedule.ToRunNow"/>.</summary>
public class RunNowUnit
{
    private readonly Schedule _schedule;

    internal RunNowUnit(Schedule schedule) => _schedule = schedule;

    /// <summary>After the first run, runs the job again every <paramref name="interval"/> units.</summary>
    public TimeUnit AndEvery(int interval) => new(_schedule, interval);
}

/// <summary>The unit of an interval.</summary>
public class TimeUnit
{
    private readonly Schedule _schedule;
    private readonly int _interval;

    internal TimeUnit(Schedule schedule, int interval)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(interval);
        _schedule = schedule;
        _interval = interval;
    }

    public void Seconds() => _schedule.Interval = TimeSpan.FromSeconds(_interval);

    public void Minutes() => _schedule.Interval = TimeSpan.FromMinutes(_interval);

    public void Hours() => _schedule.Interval = TimeSpan.FromHours(_interval);

    public void Days() => _schedule.Interval = TimeSpan.FromDays(_interval);
}

/// <summary>Starts and stops the schedules of the registries it is given.</summary>
public static class JobManager
{
    private static readonly object Sync = new();
    private static readonly List<ScheduledJob> Running = [];
    private static IJobFactory _jobFactory = new ActivatorJobFactory();

    /// <summary>Makes the job instances; by default with the job's parameterless constructor.</summary>
    public static IJobFactory JobFactory
    {
        get => _jobFactory;
        set => _jobFactory = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Raised when a run throws.</summary>
    public static event Action<JobExceptionInfo>? JobException;

    /// <summary>Starts every schedule of the registries.</summary>
    public static void Initialize(params Registry[] registries)
    {
        ArgumentNullException.ThrowIfNull(registries);
        lock (Sync)
        {
            foreach (Schedule schedule in registries.SelectMany(registry => registry.Schedules))
            {
                var job = new ScheduledJob(schedule);
                Running.Add(job);
                job.Start();
            }
        }
    }

    /// <summary>Stops every schedule; runs already going finish on their own.</summary>
    public static void Stop()
    {
        lock (Sync)
        {
            foreach (ScheduledJob job in Running)
            {
                job.Dispose();
            }

            Running.Clear();
        }
    }

    internal static void RaiseJobException(string name, Exception exception) =>
        JobException?.Invoke(new JobExceptionInfo(name, exception));

    private sealed class ActivatorJobFactory : IJobFactory
    {
        public IJob GetJobInstance<T>() where T : IJob => Activator.CreateInstance<T>();
    }

    // One schedule at work: a one-shot timer, re-armed for the next run time each time it fires
    // (in steps of at most MaxTimerStep, so intervals longer than a timer allows work too).
    private sealed class ScheduledJob : IDisposable
    {
        private static readonly TimeSpan MaxTimerStep = TimeSpan.FromDays(1);

        private readonly Schedule _schedule;
        private readonly Timer _timer;
        private readonly object _timerLock = new();
        private DateTime _nextRunUtc;
        private int _running;
        private bool _disposed;

        public ScheduledJob(Schedule schedule)
        {
            _schedule = schedule;
            _timer = new Timer(_ => OnTimer());
        }

        public void Start()
        {
            if (!_schedule.RunNow && _schedule.Interval is null)
            {
                return; // neither run now nor repeated: nothing to do
            }

            lock (_timerLock)
            {
                _nextRunUtc = _schedule.RunNow ? DateTime.UtcNow : DateTime.UtcNow + _schedule.Interval!.Value;
                Arm();
            }
        }

        public void Dispose()
        {
            lock (_timerLock)
            {
                _disposed = true;
                _timer.Dispose();
            }
        }

        private void Arm()
        {
            TimeSpan wait = _nextRunUtc - DateTime.UtcNow;
            if (wait < TimeSpan.Zero)
            {
                wait = TimeSpan.Zero;
            }

            _timer.Change(wait > MaxTimerStep ? MaxTimerStep : wait, Timeout.InfiniteTimeSpan);
        }

        private void OnTimer()
        {
            lock (_timerLock)
            {
                if (_disposed)
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;
                if (now < _nextRunUtc)
                {
                    Arm(); // an intermediate step of a long wait
                    return;
                }

                if (_schedule.Interval is TimeSpan interval)
                {
                    // Next run on the grid of the start time; runs missed while the machine slept are not made up.
                    do
                    {
                        _nextRunUtc += interval;
                    }
                    while (_nextRunUtc <= now);

                    Arm();
                }
            }

            Run();
        }

        private void Run()
        {
            if (!_schedule.Reentrant && Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return; // the previous run is still going
            }

            try
            {
                _schedule.CreateJob().Execute();
            }
            catch (Exception exception)
            {
                JobManager.RaiseJobException(_schedule.Name, exception);
            }
            finally
            {
                if (!_schedule.Reentrant)
                {
                    Volatile.Write(ref _running, 0);
                }
            }
        }
    }
}
