// The phone's main thread: a single-threaded SynchronizationContext the app runs on; it tracks when the app is busy.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BridaVelDevice
{
    public sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
        int _queued;
        int _operations;
        long _lastChange = Environment.TickCount64;

        public MainLoop(Action<Exception> crash)
        {
            Thread = new Thread(() => Run(crash)) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        public Thread Thread { get; }

        public bool Busy
        {
            get { return Volatile.Read(ref _queued) > 0 || Volatile.Read(ref _operations) > 0; }
        }

        public bool QueueEmpty
        {
            get { return Volatile.Read(ref _queued) == 0; }
        }

        public long LastChange
        {
            get { return Interlocked.Read(ref _lastChange); }
        }

        public void Touch()
        {
            Interlocked.Exchange(ref _lastChange, Environment.TickCount64);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref _queued);
            Touch();
            try
            {
                _queue.Add((d, state));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Decrement(ref _queued);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
                if (error != null)
                {
                    throw error;
                }
            }
        }

        /// <summary>
        /// The base class does nothing here; counting these calls, which async void methods make,
        /// lets Busy stay true while such a method is still pending.
        /// </summary>
        public override void OperationStarted()
        {
            Interlocked.Increment(ref _operations);
            Touch();
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _operations);
            Touch();
        }

        /// <summary>
        /// Returns this same instance rather than a new base context, so every captured context
        /// shares this one queue and its counters.
        /// </summary>
        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        public void Stop()
        {
            _queue.CompleteAdding();
        }

        void Run(Action<Exception> crash)
        {
            SetSynchronizationContext(this);
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception e)
                {
                    crash(e);
                }
                finally
                {
                    Interlocked.Decrement(ref _queued);
                    Touch();
                }
            }
        }
    }
}
