/*
 * A task exception with code 2111 in domain TaskErrors. The two-argument constructor passes a null
 * cause.
 */
using System;
using TaskFramework.Constants;

namespace TaskFramework.Exceptions
{
    public sealed class TaskCancelledCannotStartException : TaskException
    {
        public TaskCancelledCannotStartException(string taskName, string taskID) : this(taskName, taskID, null)
        {

        }

        public TaskCancelledCannotStartException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2111, "TaskErrors", cause)
        {

        }
    }
}
