// Stand-in for MAUI's dispatcher (Microsoft.Maui.Dispatching): there is no UI thread here, so work runs on
// the thread pool and timers tick on a System.Threading.Timer.
namespace Microsoft.Maui.Dispatching;

public interface IDispatcher
{
    bool Dispatch(Action action);

    IDispatcherTimer CreateTimer();
}

public interface IDispatcherTimer
{
    TimeSpan Interval { get; set; }

    bool IsRepeating { get; set; }

    bool IsRunning { get; }

    event EventHandler? Tick;

    void Start();

    void Stop();
}

internal sealed class Dispatcher : IDispatcher
{
    public static Dispatcher Default { get; } = new();

    public bool Dispatch(Action action) => ThreadPool.QueueUserWorkItem(_ => action());

    public IDispatcherTimer CreateTimer() => new DispatcherTimer();

    private sealed class DispatcherTimer : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
