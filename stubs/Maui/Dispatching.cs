// Stand-in for MAUI's dispatcher and MainThread: both post to the stand-in's one UI loop.
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.Dispatching
{
    public interface IDispatcher
    {
        bool IsDispatchRequired { get; }
        bool Dispatch(Action action);
        bool DispatchDelayed(TimeSpan delay, Action action);
        /// <summary>
        /// MAUI's IDispatcher declares CreateTimer and gets StartTimer as an extension method; here
        /// StartTimer is a member and there is no CreateTimer.
        /// </summary>
        void StartTimer(TimeSpan interval, Func<bool> callback);
    }

    public sealed class Dispatcher : IDispatcher
    {
        public static readonly Dispatcher Shared = new();

        public bool IsDispatchRequired => !UiLoop.IsUiThread;

        public bool Dispatch(Action action)
        {
            UiLoop.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            UiLoop.PostDelayed(delay, action);
            return true;
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback) => UiLoop.StartTimer(interval, callback);
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        public static bool IsMainThread => UiLoop.IsUiThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                UiLoop.Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action) => UiLoop.Invoke(() => { action(); return 0; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => UiLoop.Invoke(func);

        public static Task InvokeOnMainThreadAsync(Func<Task> func) => UiLoop.InvokeAsync(async () => { await func(); return 0; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> func) => UiLoop.InvokeAsync(func);
    }
}
