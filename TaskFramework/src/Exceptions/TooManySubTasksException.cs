/*
 * A task exception with code 2102 in domain TaskErrors. The two-argument constructor passes a null
 * cause.
 */
using System;
using TaskFramework.Constants;

namespace TaskFramework.Exceptions
{
    public sealed class TooManySubTasksException : TaskException
    {
        public TooManySubTasksException(string taskName, string taskID) : this(taskName, taskID, null)
        {

        }

        public TooManySubTasksException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2102, "TaskErrors", cause)
        {

        }
    }
}
