using System;
using TaskFramework.Core;

namespace TaskFramework.Constants
{
    /// <summary>
    /// Receives the state and context updates of the tasks it subscribed to.
    /// </summary>
    public interface ITaskListener
    {
        void TaskEventReceived(TaskEvent taskEvent);
    }
}
