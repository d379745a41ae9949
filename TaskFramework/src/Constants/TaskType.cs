using System;

namespace TaskFramework.Constants
{
    /// <summary>
    /// An executable task runs through the queue manager; a container runs its subtasks.
    /// </summary>
    public enum TaskType
    {
        Executable,
        Container
    }
}
