// Stand-in for the BlackHen.Threading work-queue library, which no package registry here serves.
// It holds only the members the product calls: a unit of work, its states, and the event that
// reports a finished one.
using System;

namespace BlackHen.Threading
{
    /// <summary>
    /// Where a work item is in its life. The order is kept because callers sort on it. This
    /// stand-in never sets Scheduled or Failing.
    /// </summary>
    public enum WorkItemState
    {
        Created,
        Scheduled,
        Queued,
        Running,
        Failing,
        Completed
    }

    /// <summary>
    /// A unit of work run by a <see cref="WorkQueue"/>. The queue sets State: Queued when added,
    /// Running while Perform runs, Completed once Perform has returned or thrown.
    /// </summary>
    public abstract class WorkItem
    {
        private volatile WorkItemState state = WorkItemState.Created;

        protected WorkItem()
        {
            CreatedTime = DateTime.Now;
        }

        /// <summary>Local time at which the item was constructed.</summary>
        public DateTime CreatedTime { get; }

        public WorkItemState State
        {
            get { return state; }
            internal set { state = value; }
        }

        /// <summary>Does the work, on a thread of the queue's worker pool.</summary>
        public abstract void Perform();
    }

    /// <summary>Names the work item an event is about.</summary>
    public class WorkItemEventArgs : EventArgs
    {
        public WorkItemEventArgs(WorkItem workItem)
        {
            WorkItem = workItem;
        }

        public WorkItem WorkItem { get; }
    }

    public delegate void WorkItemEventHandler(object sender, WorkItemEventArgs e);
}
