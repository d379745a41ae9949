using System;
using System.Collections.Generic;
using TaskFramework.Constants;

namespace TaskFramework.Core
{
    /// <summary>
    /// Runs executable tasks: Start places a task in the scheduled queue, and the next scheduled
    /// task moves to the in-progress queue and executes while fewer than the allowed number run.
    /// A task marked for cancellation is never started.
    /// </summary>
    internal sealed class TaskQueueManager
    {
        private static readonly Lazy<TaskQueueManager> lazy = new Lazy<TaskQueueManager>(() => { return new TaskQueueManager(); });
        internal static TaskQueueManager Instance { get { return lazy.Value; } }

        // As many as a container can hold subtasks, so all of one container's subtasks can run
        // at once; an executable that waits for another task keeps its slot meanwhile.
        private const int MaxTasksInProgress = 50;

        private Object lockObject;
        private List<KSTask> scheduledQueue;
        private List<KSTask> inProgressQueue;
        private HashSet<KSTask> tasksMarkedForCancellation;

        private TaskQueueManager()
        {
            lockObject = new Object();
            scheduledQueue = new List<KSTask>();
            inProgressQueue = new List<KSTask>();
            tasksMarkedForCancellation = new HashSet<KSTask>();
        }

        internal void ScheduleTask(KSTask task)
        {
            lock (lockObject)
            {
                // A task started again after a pause gives back its slot and waits for a new one.
                inProgressQueue.Remove(task);
                if (!scheduledQueue.Contains(task))
                {
                    scheduledQueue.Add(task);
                    task.OwningQueueType = OwningQueueType.Scheduled;
                }
            }
            MoveNextTaskFromScheduledToInProgressQueue();
        }

        internal void RemoveTaskFromQueueManager(KSTask task)
        {
            lock (lockObject)
            {
                scheduledQueue.Remove(task);
                inProgressQueue.Remove(task);
                tasksMarkedForCancellation.Remove(task);
                task.OwningQueueType = OwningQueueType.None;
            }
        }

        internal void MoveNextTaskFromScheduledToInProgressQueue()
        {
            lock (lockObject)
            {
                int index = 0;
                while (inProgressQueue.Count < MaxTasksInProgress && index < scheduledQueue.Count)
                {
                    KSTask task = scheduledQueue[index];
                    if (tasksMarkedForCancellation.Contains(task))
                    {
                        index++;
                        continue;
                    }

                    scheduledQueue.RemoveAt(index);
                    inProgressQueue.Add(task);
                    task.OwningQueueType = OwningQueueType.InProgress;
                    task.StartTaskExecution();
                }
            }
        }

        internal void MarkScheduledTaskForCancellation(KSTask task)
        {
            lock (lockObject)
            {
                tasksMarkedForCancellation.Add(task);
            }
        }

        internal void UnmarkTaskForCancellation(KSTask task)
        {
            lock (lockObject)
            {
                tasksMarkedForCancellation.Remove(task);
            }
            MoveNextTaskFromScheduledToInProgressQueue();
        }
    }
}
