// Stand-in for Android's main looper: one thread runs everything posted to the UI, when the host pumps it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.StandIn
{
    public sealed class UiLoop : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback Callback, object State)> queue = new Queue<(SendOrPostCallback, object)>();
        private int mainThreadId = -1;

        // Called each time the queue runs empty (the Forms platform shows what changed).
        internal event Action Idle;

        public bool IsMainThread => Environment.CurrentManagedThreadId == mainThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                queue.Enqueue((d, state));
                Monitor.PulseAll(queue);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Exception error = null;
            Post(_ =>
            {
                try
                {
                    d(state);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    done.Set();
                }
            }, null);
            done.Wait();
            if (error != null)
            {
                throw error;
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        // Makes the calling thread the UI thread.
        public void Attach()
        {
            mainThreadId = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(this);
        }

        // Runs posted work until nothing new has arrived for quietMilliseconds (work still in flight elsewhere, such as an HTTP call, posts when it completes).
        // An exception thrown by the work comes out here, as it would crash the app on a phone.
        public void RunUntilIdle(int quietMilliseconds = 100)
        {
            RunUntil(() => false, TimeSpan.MaxValue, quietMilliseconds);
        }

        // Runs posted work until the condition holds (true) or the timeout passes (false).
        public bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            return RunUntil(condition, timeout, -1);
        }

        // Runs posted work until cancelled (the host's loop).
        public void Run(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() => Post(_ => { }, null)))
            {
                RunUntil(() => cancellationToken.IsCancellationRequested, TimeSpan.MaxValue, -1);
            }
        }

        private bool RunUntil(Func<bool> condition, TimeSpan timeout, int quietMilliseconds)
        {
            Attach();
            var clock = Stopwatch.StartNew();
            bool idleSent = false;
            while (!condition())
            {
                if (clock.Elapsed >= timeout)
                {
                    return false;
                }
                (SendOrPostCallback Callback, object State) item = default;
                lock (queue)
                {
                    if (queue.Count > 0)
                    {
                        item = queue.Dequeue();
                    }
                    else if (idleSent && !Monitor.Wait(queue, quietMilliseconds >= 0 ? quietMilliseconds : 50) && queue.Count == 0 && quietMilliseconds >= 0)
                    {
                        return false;
                    }
                }
                if (item.Callback != null)
                {
                    idleSent = false;
                    item.Callback(item.State);
                }
                else if (!idleSent)
                {
                    idleSent = true;
                    Idle?.Invoke();
                }
            }
            return true;
        }
    }
}
