// Stand-in for the MAUI platform's UI thread: one loop thread with a SynchronizationContext that runs all app code.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Microsoft.Maui.StandIn;

public static class UiLoop
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly List<UiTimer> Timers = new();
    private static Thread? _thread;
    private static int _running;
    private static int _pending;
    private static int _httpInFlight;
    private static long _lastWork = Stopwatch.GetTimestamp();

    /// <summary>Errors that escaped app code on the UI thread (an async void handler, a posted action).</summary>
    public static readonly ConcurrentQueue<Exception> Errors = new();

    public static bool IsUiThread => Thread.CurrentThread == _thread;

    /// <summary>When set, dispatcher timers tick only through RunTimersNow (tests: no refresh lands between two steps).</summary>
    public static bool ManualTimers { get; set; }

    public static void Start()
    {
        if (_thread != null)
            return;
        DiagnosticListener.AllListeners.Subscribe(new HttpWatcher());
        // Callers block while they wait for the loop; enough pool threads keep the app's timers and requests on time.
        ThreadPool.SetMinThreads(16, 16);
        _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    private static void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new UiContext());
        foreach (var action in Queue.GetConsumingEnumerable())
        {
            Interlocked.Increment(ref _running);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // An exception escaping a posted action is recorded and the loop goes on, whereas
                // an unhandled exception on the platform's UI thread ends the app.
                Errors.Enqueue(ex);
                Console.Error.WriteLine("UI error: " + ex);
            }
            finally
            {
                Interlocked.Decrement(ref _running);
                Interlocked.Exchange(ref _lastWork, Stopwatch.GetTimestamp());
            }
        }
    }

    public static void Post(Action action)
    {
        Interlocked.Exchange(ref _lastWork, Stopwatch.GetTimestamp());
        Queue.Add(action);
    }

    /// <summary>Posts after a delay; the loop is not idle until it has run.</summary>
    public static void PostDelayed(TimeSpan delay, Action action)
    {
        Interlocked.Increment(ref _pending);
        _ = Task.Delay(delay).ContinueWith(_ => Post(() =>
        {
            Interlocked.Decrement(ref _pending);
            action();
        }));
    }

    /// <summary>A delay that keeps the loop busy until it ends (animations).</summary>
    public static async Task BusyDelay(uint milliseconds)
    {
        Interlocked.Increment(ref _pending);
        try
        {
            await Task.Delay((int)milliseconds);
        }
        finally
        {
            Interlocked.Decrement(ref _pending);
        }
    }

    public static Task<T> Invoke<T>(Func<T> func)
    {
        if (IsUiThread)
            return Task.FromResult(func());
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public static Task<T> InvokeAsync<T>(Func<Task<T>> func)
    {
        if (IsUiThread)
            return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () =>
        {
            try { done.SetResult(await func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public static bool IsIdle => Queue.Count == 0 && Volatile.Read(ref _running) == 0 && Volatile.Read(ref _pending) == 0 && Volatile.Read(ref _httpInFlight) == 0;

    /// <summary>Waits until no UI work is queued, no request is in flight, and nothing has run for the quiet time
    /// (longer than the short delays that the app awaits between steps).</summary>
    public static void WaitIdle(int quietMilliseconds = 600, int timeoutSeconds = 60)
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < TimeSpan.FromSeconds(timeoutSeconds))
        {
            if (IsIdle && Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastWork)).TotalMilliseconds >= quietMilliseconds)
                return;
            Thread.Sleep(20);
        }
        throw new TimeoutException("The app did not become idle.");
    }

    internal static UiTimer StartTimer(TimeSpan interval, Func<bool> callback)
    {
        var timer = new UiTimer(interval, callback);
        lock (Timers)
            Timers.Add(timer);
        return timer;
    }

    /// <summary>Runs every started dispatcher timer's callback once now, on the UI thread.</summary>
    public static void RunTimersNow()
    {
        UiTimer[] timers;
        lock (Timers)
            timers = Timers.ToArray();
        foreach (var timer in timers)
            Post(timer.Tick);
    }

    internal sealed class UiTimer
    {
        private readonly Func<bool> _callback;
        private readonly Timer _timer;

        public UiTimer(TimeSpan interval, Func<bool> callback)
        {
            _callback = callback;
            _timer = new Timer(_ => { if (!ManualTimers) Post(Tick); }, null, interval, interval);
        }

        public void Tick()
        {
            if (_callback())
                return;
            Stop();
        }

        public void Stop()
        {
            _timer.Dispose();
            lock (Timers)
                Timers.Remove(this);
        }
    }

    private sealed class UiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => UiLoop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsUiThread)
                d(state);
            else
                Invoke(() => { d(state); return 0; }).Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class HttpWatcher : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this, name => name.StartsWith("System.Net.Http.HttpRequestOut", StringComparison.Ordinal));
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                Interlocked.Increment(ref _httpInFlight);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
            {
                Interlocked.Decrement(ref _httpInFlight);
                Interlocked.Exchange(ref _lastWork, Stopwatch.GetTimestamp());
            }
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
