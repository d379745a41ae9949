/*
 * AbstractLoopingTask.Cancel throws this when a cancellation is already in progress; it carries
 * task name, ID, code 2110, domain TaskErrors and optional cause.
 */
using System;
using TaskFramework.Constants;

namespace TaskFramework.Exceptions
{
    public sealed class TaskCancellationInProgressException : TaskException
    {
        public TaskCancellationInProgressException(string taskName, string taskID) : this(taskName, taskID, null)
        {

        }

        public TaskCancellationInProgressException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2110, "TaskErrors", cause)
        {

        }
    }
}
