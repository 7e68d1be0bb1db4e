// Stand-in for the BlackHen.Threading work-queue library, which no package registry here serves.
// It holds only the members the product calls: a pool of background threads that run the items
// of the queues using it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace BlackHen.Threading
{
    /// <summary>
    /// Background threads that run work items, at most maxThreads at once. Threads are started
    /// when work arrives; above minThreads, a thread idle for 20 seconds ends. Several queues may
    /// share one pool.
    /// </summary>
    public class WorkThreadPool
    {
        /// <summary>The pool of a <see cref="WorkQueue"/> whose WorkerPool was not set.</summary>
        internal static readonly WorkThreadPool Default = new WorkThreadPool(minThreads: 1, maxThreads: 25);

        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);

        private readonly object sync = new object();
        private readonly int minThreads;
        private readonly int maxThreads;
        private int threads;

        // One entry per item a queue has cleared to start; the thread taking the entry asks that
        // queue for its next item, so an item stays Queued (and can be cleared) until a thread is free.
        private readonly Queue<WorkQueue> requests = new Queue<WorkQueue>();

        // Each idle thread waits on its own event: under Mono 6.8, Environment.Exit hangs while
        // several background threads wait on one shared monitor.
        private readonly List<Worker> idle = new List<Worker>();

        private sealed class Worker
        {
            public readonly AutoResetEvent Wake = new AutoResetEvent(false);
            public WorkQueue Request;
        }

        public WorkThreadPool(int minThreads, int maxThreads)
        {
            if (maxThreads < 1)
                throw new ArgumentOutOfRangeException(nameof(maxThreads), maxThreads, "At least one thread is needed.");
            if (minThreads < 0 || minThreads > maxThreads)
                throw new ArgumentOutOfRangeException(nameof(minThreads), minThreads, "Must be from 0 to maxThreads.");
            this.minThreads = minThreads;
            this.maxThreads = maxThreads;
        }

        /// <summary>Asks for one thread to run the next item of the queue.</summary>
        internal void Request(WorkQueue queue)
        {
            lock (sync)
            {
                if (idle.Count > 0)
                {
                    Worker worker = idle[idle.Count - 1];
                    idle.RemoveAt(idle.Count - 1);
                    worker.Request = queue;
                    worker.Wake.Set();
                    return;
                }
                requests.Enqueue(queue);
                if (threads < maxThreads)
                {
                    threads++;
                    new Thread(Work) { IsBackground = true, Name = "WorkThreadPool" }.Start();
                }
            }
        }

        private void Work()
        {
            Worker self = new Worker();
            while (true)
            {
                WorkQueue queue = null;
                lock (sync)
                {
                    if (requests.Count > 0)
                        queue = requests.Dequeue();
                    else
                        idle.Add(self);
                }
                if (queue == null)
                {
                    self.Wake.WaitOne(IdleTimeout);
                    lock (sync)
                    {
                        // A request handed over takes this thread off the idle list, even when
                        // it arrives just as the wait times out.
                        queue = self.Request;
                        self.Request = null;
                        if (queue == null)
                        {
                            idle.Remove(self);
                            if (threads > minThreads)
                            {
                                threads--;
                                self.Wake.Dispose();
                                return;
                            }
                            continue;
                        }
                    }
                }
                // No lock is held here: the item may add to its queue or wait on another one.
                queue.RunNext();
            }
        }
    }
}
