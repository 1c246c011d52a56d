// Stands in for Android's UI thread (the Looper of MainActivity): one dedicated thread that runs posted work in
// order, with a SynchronizationContext installed so that an await in the app's code continues on it.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace One.Host
{
    /// <summary>
    /// The main thread of the host. Work comes in through Post (BeginInvokeOnMainThread, await continuations,
    /// timers) and runs one item at a time. It also counts the async void methods that were started on it and
    /// have not finished, so that WaitIdle can tell when the app has nothing left to do.
    /// </summary>
    public sealed class MainThread : IDisposable
    {
        readonly object _lock = new object();
        readonly Queue<(SendOrPostCallback Callback, object State)> _queue = new Queue<(SendOrPostCallback, object)>();
        readonly Thread _thread;
        bool _running;
        bool _stopped;
        int _operations;
        long _executed;

        public MainThread()
        {
            Context = new MainThreadSynchronizationContext(this);
            _thread = new Thread(Loop) { Name = "main", IsBackground = true };
            _thread.Start();
        }

        public SynchronizationContext Context { get; }

        /// <summary>How long the main thread must stay idle before WaitIdle believes it.</summary>
        public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromMilliseconds(100);

        public bool IsCurrent => Thread.CurrentThread == _thread;

        /// <summary>Called on the main thread with every exception that escapes a work item (an Android app would crash).</summary>
        public System.Action<Exception> Crashed { get; set; }

        /// <summary>Called on the main thread after each work item, as a platform's renderers react to what changed.</summary>
        public System.Action AfterItem { get; set; }

        /// <summary>While this returns true, unfinished async methods do not count as pending work (they wait for the user).</summary>
        public Func<bool> WaitingForUser { get; set; }

        public void Post(System.Action action)
        {
            Post(_ => action(), null);
        }

        public void Post(SendOrPostCallback callback, object state)
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    return;
                }
                _queue.Enqueue((callback, state));
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Runs the action on the main thread and waits for it; its exception is thrown here.</summary>
        public void Invoke(System.Action action)
        {
            Invoke<object>(() => { action(); return null; });
        }

        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrent)
            {
                return func();
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            try
            {
                return done.Task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        /// <summary>Starts the function on the main thread; the task ends when the function's task ends.</summary>
        public Task InvokeAsync(Func<Task> func)
        {
            var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try
                {
                    await func();
                    done.SetResult(null);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        /// <summary>
        /// Waits until no work is queued or running and no async method started on the main thread is still
        /// running (unless it waits for the user's answer to an alert). False when the timeout passed first.
        /// </summary>
        public bool WaitIdle(TimeSpan timeout)
        {
            if (IsCurrent)
            {
                throw new InvalidOperationException("WaitIdle can't be called on the main thread.");
            }
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                long seen;
                lock (_lock)
                {
                    while (!IsIdleLocked())
                    {
                        TimeSpan left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            return false;
                        }
                        Monitor.Wait(_lock, left < TimeSpan.FromMilliseconds(50) ? left : TimeSpan.FromMilliseconds(50));
                    }
                    seen = _executed;
                }
                // Work often arrives a moment later from another thread (an answer from the network, a timer);
                // idle only counts when it stays so for a short while.
                Thread.Sleep(QuietPeriod);
                lock (_lock)
                {
                    if (IsIdleLocked() && _executed == seen)
                    {
                        return true;
                    }
                }
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
            }
        }

        bool IsIdleLocked()
        {
            if (_stopped)
            {
                return true;
            }
            if (_queue.Count > 0 || _running)
            {
                return false;
            }
            return _operations == 0 || (WaitingForUser?.Invoke() ?? false);
        }

        internal void OperationStarted()
        {
            lock (_lock)
            {
                _operations++;
            }
        }

        internal void OperationCompleted()
        {
            lock (_lock)
            {
                _operations--;
                Monitor.PulseAll(_lock);
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            while (true)
            {
                (SendOrPostCallback Callback, object State) item;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_stopped)
                    {
                        Monitor.Wait(_lock);
                    }
                    if (_stopped)
                    {
                        return;
                    }
                    item = _queue.Dequeue();
                    _running = true;
                }
                try
                {
                    Run(() => item.Callback(item.State));
                    Run(AfterItem);
                }
                finally
                {
                    lock (_lock)
                    {
                        _running = false;
                        _executed++;
                        Monitor.PulseAll(_lock);
                    }
                }
            }
        }

        void Run(System.Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                Crashed?.Invoke(ex);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _stopped = true;
                _queue.Clear();
                Monitor.PulseAll(_lock);
            }
        }
    }

    /// <summary>
    /// The SynchronizationContext of the main thread: await continuations and async void completions come back here.
    /// </summary>
    sealed class MainThreadSynchronizationContext : SynchronizationContext
    {
        readonly MainThread _mainThread;

        public MainThreadSynchronizationContext(MainThread mainThread)
        {
            _mainThread = mainThread;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _mainThread.Post(d, state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            _mainThread.Invoke(() => d(state));
        }

        public override void OperationStarted()
        {
            _mainThread.OperationStarted();
        }

        public override void OperationCompleted()
        {
            _mainThread.OperationCompleted();
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
