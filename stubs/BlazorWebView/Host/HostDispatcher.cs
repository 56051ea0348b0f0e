// Stand-in for the platform's UI-thread dispatcher (no MAUI platform here): one "main thread" that
// runs queued work in order, with delayed work and timers, as IDispatcher promises.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Sydara.Maui.Host;

public sealed class HostDispatcher : IDispatcher, IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public HostDispatcher()
    {
        _thread = new Thread(() =>
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                action();
            }
        })
        { Name = "Sydara main thread", IsBackground = true };
        _thread.Start();
    }

    public bool IsMainThread => Thread.CurrentThread == _thread;

    public bool IsDispatchRequired => !IsMainThread;

    public bool Dispatch(Action action)
    {
        if (_queue.IsAddingCompleted)
        {
            return false;
        }

        // A throwing action is logged and swallowed here so this thread keeps running, unlike the
        // platform dispatchers, where an exception from a dispatched action goes unhandled.
        _queue.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unhandled exception on the main thread.");
            }
        });
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

    /// <summary>Runs <paramref name="action"/> on the main thread and completes with it.</summary>
    public Task RunAsync(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    public void Dispose() => _queue.CompleteAdding();

    private sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
    {
        private Timer? _timer;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => _timer is not null;

        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating)
                {
                    Stop();
                }

                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

/// <summary>Gives the main thread its dispatcher; other threads have none, as on a platform.</summary>
public sealed class HostDispatcherProvider(HostDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => dispatcher.IsMainThread ? dispatcher : null;
}
