using System;

namespace TaskFramework.Constants
{
    /// <summary>
    /// Life cycle of a task; Ended, Errored and Cancelled are terminal.
    /// </summary>
    public enum TaskState
    {
        NotStarted,
        Started,
        Paused,
        Ended,
        Errored,
        Cancelled
    }
}
