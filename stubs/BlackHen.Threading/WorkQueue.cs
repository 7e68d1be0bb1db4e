// Stand-in for the BlackHen.Threading work-queue library, which no package registry here serves.
// It holds only the members the product calls: a first-in first-out queue of work items run on a
// WorkThreadPool, at most ConcurrentLimit at once, with pause, clear, wait and completion events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace BlackHen.Threading
{
    /// <summary>
    /// Runs added work items in the order added, at most <see cref="ConcurrentLimit"/> at once,
    /// on the threads of <see cref="WorkerPool"/>. An exception from Perform is swallowed, so it
    /// ends neither the item's thread nor the queue.
    /// </summary>
    public class WorkQueue
    {
        private readonly object sync = new object();
        private readonly Queue<WorkItem> queued = new Queue<WorkItem>();
        private int running;
        private int requested;
        private bool paused;
        private int concurrentLimit = Environment.ProcessorCount;
        private WorkThreadPool workerPool = WorkThreadPool.Default;

        /// <summary>Raised on the worker thread after an item's Perform returns or throws; the item is Completed.</summary>
        public event WorkItemEventHandler CompletedWorkItem;

        /// <summary>Raised on the worker thread when the last running item completes and nothing is queued.</summary>
        public event EventHandler AllWorkCompleted;

        /// <summary>Most items of this queue running at once; at least 1. Defaults to the processor count.</summary>
        public int ConcurrentLimit
        {
            get { lock (sync) return concurrentLimit; }
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "ConcurrentLimit must be at least 1.");
                lock (sync) concurrentLimit = value;
                Dispatch();
            }
        }

        /// <summary>The threads that run the items; a pool shared by all such queues unless set.</summary>
        public WorkThreadPool WorkerPool
        {
            get { lock (sync) return workerPool; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                lock (sync) workerPool = value;
            }
        }

        /// <summary>Items queued plus items running (an item counts until its CompletedWorkItem handlers return).</summary>
        public int Count
        {
            get { lock (sync) return queued.Count + running; }
        }

        /// <summary>Queues the item; it may be called from a running item of this queue.</summary>
        public void Add(WorkItem workItem)
        {
            if (workItem == null)
                throw new ArgumentNullException(nameof(workItem));
            lock (sync)
            {
                if (workItem.State == WorkItemState.Queued || workItem.State == WorkItemState.Running)
                    throw new InvalidOperationException("The work item is already queued or running.");
                workItem.State = WorkItemState.Queued;
                queued.Enqueue(workItem);
            }
            Dispatch();
        }

        /// <summary>Removes the items not yet started, setting them back to Created; running items go on.</summary>
        public void Clear()
        {
            lock (sync)
            {
                foreach (WorkItem item in queued)
                    item.State = WorkItemState.Created;
                queued.Clear();
                if (running == 0)
                    Monitor.PulseAll(sync);
            }
        }

        /// <summary>Starts no more items until <see cref="Resume"/>; running items go on.</summary>
        public void Pause()
        {
            lock (sync) paused = true;
        }

        public void Resume()
        {
            lock (sync) paused = false;
            Dispatch();
        }

        /// <summary>
        /// Blocks until nothing is queued or running. While paused with items queued it waits for
        /// a Resume, and a running item of this queue must not call it.
        /// </summary>
        public void WaitAll()
        {
            lock (sync)
            {
                while (queued.Count + running != 0)
                    Monitor.Wait(sync);
            }
        }

        /// <summary>Like <see cref="WaitAll()"/>, giving up after timeout; true when the queue became idle.</summary>
        public bool WaitAll(TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (sync)
            {
                while (queued.Count + running != 0)
                {
                    TimeSpan left = timeout - watch.Elapsed;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(sync, left);
                }
                return true;
            }
        }

        /// <summary>Asks the pool for one thread per queued item that the limit lets start.</summary>
        private void Dispatch()
        {
            WorkThreadPool pool;
            int requests = 0;
            lock (sync)
            {
                pool = workerPool;
                while (!paused && running + requested < concurrentLimit && requested < queued.Count)
                {
                    requested++;
                    requests++;
                }
            }
            for (int i = 0; i < requests; i++)
                pool.Request(this);
        }

        /// <summary>
        /// Called on a pool thread for one earlier request: runs the next queued item, unless the
        /// queue was paused or cleared meanwhile. No lock is held while the item or a handler runs.
        /// </summary>
        internal void RunNext()
        {
            WorkItem item;
            lock (sync)
            {
                requested--;
                if (paused || queued.Count == 0)
                    return;
                item = queued.Dequeue();
                item.State = WorkItemState.Running;
                running++;
            }

            try
            {
                item.Perform();
            }
            catch (Exception)
            {
                // The item failed; the queue and the thread carry on.
            }
            item.State = WorkItemState.Completed;

            try
            {
                CompletedWorkItem?.Invoke(this, new WorkItemEventArgs(item));
            }
            catch (Exception)
            {
                // A failing handler must not stop the queue either.
            }

            bool idle;
            lock (sync)
            {
                running--;
                idle = running == 0 && queued.Count == 0;
                if (idle)
                    Monitor.PulseAll(sync);
            }
            if (idle)
            {
                try
                {
                    AllWorkCompleted?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception)
                {
                }
            }
            Dispatch();
        }
    }
}
