// Stand-in for Android, written for this app: the one UI thread, a looper with a
// SynchronizationContext. Lifecycle calls, clicks, await continuations, RunOnUiThread and Handler.Post
// all run on it; the device waits for it to fall idle before it reads the screen.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.StandIn
{
    public static class UiThread
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static Thread _thread;
        private static int _running;
        private static long _lastActivity;
        private static LooperSynchronizationContext _context = new LooperSynchronizationContext();

        /// <summary>
        /// Exceptions that escaped a UI-thread callback: on a phone each of them ends the app.
        /// </summary>
        public static readonly List<Exception> Crashes = new List<Exception>();

        public static bool IsCurrent => Thread.CurrentThread == _thread;

        public static void Start()
        {
            if (_thread != null)
            {
                return;
            }

            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public static void Post(Action action)
        {
            Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
            Queue.Add(action);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; inline when already there.
        /// </summary>
        public static void Run(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }

            if (error != null)
            {
                throw new InvalidOperationException(error.Message, error);
            }
        }

        public static T Run<T>(Func<T> func)
        {
            var result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>
        /// Waits until nothing is queued or running, no async void method is in flight (but the
        /// one that awaits a waiting camera, which waits for the user), and the queue has stayed
        /// quiet for a moment; false when the timeout passes first.
        /// </summary>
        public static bool WaitIdle(TimeSpan timeout)
        {
            var quiet = Stopwatch.Frequency / 5;
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < timeout)
            {
                var idle = Queue.Count == 0 && Volatile.Read(ref _running) == 0 && Volatile.Read(ref _context).Pending <= (Os.CameraWaiting ? 1 : 0)
                    && Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastActivity) > quiet;
                if (idle)
                {
                    return true;
                }

                Thread.Sleep(20);
            }

            return false;
        }

        /// <summary>
        /// Gives the UI thread a new synchronization context, as a new process would have: the
        /// async void methods of an app that was shut down report to the old one, so that they no
        /// longer keep the thread from falling idle.
        /// </summary>
        internal static void RenewContext()
        {
            Volatile.Write(ref _context, new LooperSynchronizationContext());
        }

        private static void Loop()
        {
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                Interlocked.Exchange(ref _running, 1);
                var context = Volatile.Read(ref _context);
                if (SynchronizationContext.Current != context)
                {
                    SynchronizationContext.SetSynchronizationContext(context);
                }

                try
                {
                    action();
                }
                catch (Exception e)
                {
                    lock (Crashes)
                    {
                        Crashes.Add(e);
                    }
                }
                finally
                {
                    Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
                    Interlocked.Exchange(ref _running, 0);
                }
            }
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private int _pendingOperations;

            /// <summary>
            /// The async void methods that started here and have not yet ended.
            /// </summary>
            public int Pending => Volatile.Read(ref _pendingOperations);

            public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

            public override SynchronizationContext CreateCopy() => this;

            // Async void methods report their start and end here, so the device knows that work
            // is still in flight while they await.
            public override void OperationStarted() => Interlocked.Increment(ref _pendingOperations);

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref _pendingOperations);
                Interlocked.Exchange(ref _lastActivity, Stopwatch.GetTimestamp());
            }
        }
    }
}
