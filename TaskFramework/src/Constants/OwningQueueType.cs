using System;

namespace TaskFramework.Constants
{
    /// <summary>
    /// The queue of the task queue manager an executable task currently sits in.
    /// </summary>
    public enum OwningQueueType
    {
        None,
        Scheduled,
        InProgress
    }
}
