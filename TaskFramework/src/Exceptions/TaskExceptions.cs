using System;

namespace TaskFramework.Exceptions
{
    /// <summary>
    /// Cyclic dependency exception- This exception is thrown when the input dependency matrix contains a cycle
    /// </summary>
    public sealed class CyclicDependencyException : TaskException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.CyclicDependencyException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        public CyclicDependencyException(string taskName, string taskID) : this(taskName, taskID, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.CyclicDependencyException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        /// <param name="cause">Cause.</param>
        public CyclicDependencyException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2103, "TaskErrors", cause)
        {
        }
    }

    /// <summary>
    /// Cyclic parent child hierarchy exception - This exception is thrown when there is a cyclic hierarchy in the input
    /// Lordevel sync task hierarchy
    /// </summary>
    public sealed class CyclicParentChildHierarchyException : TaskException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.CyclicParentChildHierarchyException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        public CyclicParentChildHierarchyException(string taskName, string taskID) : this(taskName, taskID, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.CyclicParentChildHierarchyException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        /// <param name="cause">Cause.</param>
        public CyclicParentChildHierarchyException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2104, "TaskErrors", cause)
        {
        }
    }

    /// <summary>
    /// Invalid dependency exception - This exception is thrown when a dependency graph contains a sub-Lordevel sync task, which
    /// is not a part of the corresponding parent Lordevel sync task
    /// </summary>
    public sealed class InvalidDependencyException : TaskException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.InvalidDependencyException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        public InvalidDependencyException(string taskName, string taskID) : this(taskName, taskID, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.InvalidDependencyException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        /// <param name="cause">Cause.</param>
        public InvalidDependencyException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2106, "TaskErrors", cause)
        {
        }
    }

    /// <summary>
    /// Invalid subtask exception - This exception is thrown when the input sub-Lordevel sync task list contains a Lordevel sync 
    /// task, which doesn’t have a unique ID
    /// </summary>
    public sealed class InvalidSubtaskException : TaskException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.InvalidSubtaskException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        public InvalidSubtaskException(string taskName, string taskID) : this(taskName, taskID, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.InvalidSubtaskException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        /// <param name="cause">Cause.</param>
        public InvalidSubtaskException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2105, "TaskErrors", cause)
        {
        }
    }

    /// <summary>
    /// Invalid task input exception - This exception is thrown when the input data to the Lordevel sync task is invalid.
    /// e.g. (null or empty sub-Lordevel sync task list or dependency matrix)
    /// </summary>
    public sealed class InvalidTaskInputException : TaskException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.InvalidTaskInputException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        /// <param name="cause">Cause.</param>
        public InvalidTaskInputException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2100, "TaskErrors", cause) { }
    }

    /// <summary>
    /// Task already started exception - This exception is thrown when user attempts to start a task twice
    /// </summary>
    public sealed class TaskAlreadyStartedException : TaskException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.TaskAlreadyStartedException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        public TaskAlreadyStartedException(string taskName, string taskID) : this(taskName, taskID, null)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskFramework.Exceptions.TaskAlreadyStartedException"/> class.
        /// </summary>
        /// <param name="taskName">Task name.</param>
        /// <param name="taskID">Task identifier.</param>
        /// <param name="cause">Cause.</param>
        public TaskAlreadyStartedException(string taskName, string taskID, Exception cause) : base(taskName, taskID, 2101, "TaskErrors", cause)
        {
        }
    }
}
