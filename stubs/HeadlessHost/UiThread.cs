// Part of the headless host, the stand-in for the Windows platform (WinUI) that runs the MAUI app
// here: the UI thread with its dispatcher, timers and animation ticker, which WinUI's
// DispatcherQueue and CompositionTarget provide on Windows.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace HeadlessHost
{
    /// <summary>
    /// One thread runs every UI action in turn; async continuations started on it come back to it.
    /// </summary>
    internal sealed class UiThread : SynchronizationContext, IDispatcherProvider, IDispatcher
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private readonly Action<Exception> _onUnhandledException;
        private int _busy;

        public UiThread(Action<Exception> onUnhandledException)
        {
            _onUnhandledException = onUnhandledException;
            _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        /// <summary>
        /// True when no action is queued or running.
        /// </summary>
        public bool IsIdle => _queue.Count == 0 && Volatile.Read(ref _busy) == 0;

        public IDispatcher GetForCurrentThread() => IsDispatchRequired ? null : this;

        /// <summary>
        /// False once the UI thread has stopped.
        /// </summary>
        public bool Dispatch(Action action)
        {
            try
            {
                return _queue.TryAdd(action);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            System.Threading.Tasks.Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiTimer(this);

        public override void Post(SendOrPostCallback callback, object state) => Dispatch(() => callback(state));

        public override void Send(SendOrPostCallback callback, object state) => Invoke(() => callback(state));

        /// <summary>
        /// Runs the function on the UI thread and waits for its result; its exception is thrown here.
        /// </summary>
        public T Invoke<T>(Func<T> function)
        {
            if (!IsDispatchRequired)
            {
                return function();
            }

            var result = new System.Threading.Tasks.TaskCompletionSource<T>();
            var dispatched = Dispatch(() =>
            {
                try
                {
                    result.SetResult(function());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            });
            if (!dispatched)
            {
                throw new InvalidOperationException("The UI thread has stopped.");
            }

            return result.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() =>
        {
            action();
            return true;
        });

        public void Stop() => _queue.CompleteAdding();

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref _busy);
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    _onUnhandledException(ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _busy);
                }
            }
        }
    }

    internal sealed class UiTimer : IDispatcherTimer
    {
        private readonly UiThread _uiThread;
        private Timer _timer;

        public UiTimer(UiThread uiThread) => _uiThread = uiThread;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => _uiThread.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (_timer == null)
            {
                return;
            }

            if (!IsRepeating)
            {
                Stop();
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Animation frames come on the UI thread, as they do from WinUI's rendering loop.
    /// </summary>
    internal sealed class UiTicker : Ticker
    {
        private readonly IDispatcherTimer _timer;

        public UiTicker(UiThread uiThread)
        {
            _timer = uiThread.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
            _timer.Tick += (s, e) => Fire?.Invoke();
        }

        public override bool IsRunning => _timer.IsRunning;

        public override void Start() => _timer.Start();

        public override void Stop() => _timer.Stop();
    }
}
