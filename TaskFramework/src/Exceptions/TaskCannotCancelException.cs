/*
 * AbstractLoopingTask.Cancel throws this for an uncancellable state, wrapping an
 * InvalidOperationException naming it; code 2109, domain TaskErrors.
 */
using System;

using TaskFramework.Constants;

namespace TaskFramework.Exceptions
{
    public sealed class TaskCannotCancelException : TaskException
    {
        public TaskCannotCancelException(string taskName, string taskID) : this(taskName, taskID, null)
        {
        }

        public TaskCannotCancelException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2109, "TaskErrors", cause)
        {
        }
    }
}
