/*
 * Base for task errors: it adds the task name and ID, set only in the constructors, to the error
 * code, domain and optional cause handed to BaseException.
 */
using System;

namespace TaskFramework.Exceptions
{
    public class TaskException : BaseException
    {
        public TaskException(string taskName, string taskID, int errorCode, string errorDomain) : base(errorCode, errorDomain)
        {
            this.TaskName = taskName;
            this.TaskID = taskID;
        }

        public TaskException(string taskName, string taskID, int errorCode, string errorDomain, Exception cause) : base(errorCode, errorDomain, cause)
        {
            this.TaskName = taskName;
            this.TaskID = taskID;
        }
        public string TaskName { get; private set; }

        public string TaskID { get; private set; }
    }
}
