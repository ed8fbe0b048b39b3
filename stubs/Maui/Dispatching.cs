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

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty), null, Interval, Interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
