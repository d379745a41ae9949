using System;
using System.Collections.Generic;
using TaskFramework.Constants;

namespace TaskFramework.Core
{
    /// <summary>
    /// represents an event which happens when a task status is updated
    /// will be used to signal dependent tasks about status updates of dependee tasks
    /// </summary>
    public sealed class TaskEvent
    {
        /// <summary>
        /// creates an EventArgs object when a task status is updated
        /// </summary>
        /// <param name="eventSource">the originator of the event - the task for which status update is sent</param>
        /// <param name="currentTaskState">the state the source task currently has</param>
        public TaskEvent(KSTask eventSource, TaskState previousTaskState, TaskState currentTaskState, Dictionary<String, Dictionary<String, Object>> context)
        {
            // The source is required because receivers locate the finished subtask by it.
            if (eventSource == null)
                throw new ArgumentNullException("null source");

            EventSourceTask = eventSource;
            PreviousTaskState = previousTaskState;
            CurrentTaskState = currentTaskState;
            Context = context;
        }

        /// <summary>
        /// property holding reference to the KSTask instance which triggered the event
        /// </summary>
        public KSTask EventSourceTask { get; private set; }

        /// <summary>
        /// Task Status the event source was previously in
        /// </summary>
        public TaskState PreviousTaskState { get; private set; }

        /// <summary>
        /// Task Status the event source is in currently
        /// </summary>
        public TaskState CurrentTaskState { get; private set; }
        
        public Dictionary<String, Dictionary<String, Object>> Context { get; private set; }

        public Dictionary<String, Object> InputContext
        {
            get
            {
                // These accessors throw KeyNotFoundException if the context lacks the key; events
                // from KSTask always supply all three keys.
                return Context["InputContext"];
            }
        }

        public Dictionary<String, Object> OutputContext
        {
            get
            {
                return Context["OutputContext"];
            }
        }

        public Dictionary<String, Object> ErrorContext
        {
            get
            {
                return Context["ErrorContext"];
            }
        }
    }
}
