// Stands in for Android's main thread looper (Android.OS.Looper and Handler): one loop that runs posted work and timers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// The app's main (UI) thread. Work posted from any thread runs in order on the thread that runs
    /// the loop (Run or RunUntil); that thread is the main thread from then on. While the loop runs,
    /// awaits on it come back to it through its SynchronizationContext. An exception thrown by posted
    /// work leaves Run or RunUntil, as an uncaught exception ends an Android app.
    /// </summary>
    public static class MainLoop
    {
        static readonly object _lock = new object();
        static readonly SortedSet<(DateTime due, long seq)> _order = new SortedSet<(DateTime, long)>();
        static readonly Dictionary<long, Action> _work = new Dictionary<long, Action>();
        static long _seq;
        static bool _stop;
        static int _running;
        static Thread _thread;

        /// <summary>True on the thread that runs (or last ran) the loop.</summary>
        public static bool IsMainThread => Thread.CurrentThread == _thread;

        public static void Post(Action action) => PostDelayed(action, TimeSpan.Zero);

        public static void PostDelayed(Action action, TimeSpan delay)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            lock (_lock)
            {
                long seq = ++_seq;
                _order.Add((DateTime.UtcNow + (delay < TimeSpan.Zero ? TimeSpan.Zero : delay), seq));
                _work[seq] = action;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Runs the loop on the calling thread until Stop is called.</summary>
        public static void Run()
        {
            RunUntil(null, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Runs the loop on the calling thread until done() is true, Stop is called or the timeout
        /// passes; returns done() (true when done is null and Stop ended the loop).
        /// </summary>
        public static bool RunUntil(Func<bool> done, TimeSpan timeout)
        {
            if (_running > 0 && !IsMainThread)
                throw new InvalidOperationException("The main loop already runs on another thread.");
            _thread = Thread.CurrentThread;
            _running++;
            var oldContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(MainLoopSynchronizationContext.Instance);
            DateTime end = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            try
            {
                while (true)
                {
                    if (done != null && done())
                        return true;
                    Action next = null;
                    lock (_lock)
                    {
                        if (_stop)
                        {
                            _stop = false;
                            return done == null || done();
                        }
                        DateTime now = DateTime.UtcNow;
                        if (now >= end)
                            return false;
                        if (_order.Count > 0 && _order.Min.due <= now)
                        {
                            var first = _order.Min;
                            _order.Remove(first);
                            next = _work[first.seq];
                            _work.Remove(first.seq);
                        }
                        else
                        {
                            DateTime wake = _order.Count > 0 && _order.Min.due < end ? _order.Min.due : end;
                            // done() is checked again at least every 50 ms, since it may change off the loop.
                            TimeSpan wait = wake - now;
                            if (done != null && wait > TimeSpan.FromMilliseconds(50))
                                wait = TimeSpan.FromMilliseconds(50);
                            Monitor.Wait(_lock, wait > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : wait);
                        }
                    }
                    next?.Invoke();
                }
            }
            finally
            {
                _running--;
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        /// <summary>Ends Run (or the innermost RunUntil); if no loop runs, the next one ends at once.</summary>
        public static void Stop()
        {
            lock (_lock)
            {
                _stop = true;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Makes the calling thread the main thread if none has been yet.</summary>
        internal static void Claim()
        {
            if (_thread == null)
                _thread = Thread.CurrentThread;
        }
    }

    /// <summary>Sends await continuations and async void work back to the main loop.</summary>
    sealed class MainLoopSynchronizationContext : SynchronizationContext
    {
        public static readonly MainLoopSynchronizationContext Instance = new MainLoopSynchronizationContext();

        public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (MainLoop.IsMainThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                MainLoop.Post(() =>
                {
                    try { d(state); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
                if (error != null)
                    throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Posts work to the main loop.</summary>
    public class Handler
    {
        public bool Post(Action action)
        {
            MainLoop.Post(action);
            return true;
        }
    }
}
