using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;
using BinaryDataManager.Constants;
using BinaryDataManager.Exception;
using BinaryDataManager.Misc;
using CollectionUtility;

namespace BinaryDataManager.BinaryTask
{
    /**
     * This is a composite task , which wraps NetworkTask and DataPersitentTask as a logical download Task that will subscribe for updates from NetworkTask to construct
     * resumable data download.
     */
    internal class DownloadTask : KSTask
    {
        /// <summary>
        /// Composite of a NetworkTask and a DataPersistentTask. The parent's state follows the
        /// persistence task's events, combined with the network task's state.
        /// </summary>
        private NetworkTask networkTask;
        private DataPersistentTask dpTask;
        private string networkTaskName;
        private string dpTaskName;
        /// <summary>
        /// Serializes TaskEventReceived, because subtask events may arrive from different threads.
        /// </summary>
        private object synchronized = new object();
        public DownloadTask(string name):base(name)
        {
            networkTaskName = String.Format("{0}_{1}",name, "networkTask");
            dpTaskName = String.Format("{0}_{1}",name, "dataPersistentTask");
            networkTask = new NetworkTask(networkTaskName);
            dpTask = new DataPersistentTask(dpTaskName);
            // Every sub-task failure is reported with the TASK_ALREADY_STARTED code and message,
            // whatever the exception type.
            try
            {
                // dpTask is added before networkTask.
                AddSubTask(dpTask);
                AddSubTask(networkTask);
                BinaryLogger.getSharedInstance.LogTrace("[DownloadTask] -> Added networkTask and dataPersistentTasks to the DownloadTask");
            }
            catch (TaskAlreadyStartedException taskAlreadyStartedException)
            {
                BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION, BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, taskAlreadyStartedException, null);
                RaiseError(binaryDataException);
            }
            catch (TooManySubTasksException tooManySubTasksException)
            {
                BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION, BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, tooManySubTasksException, null);
                RaiseError(binaryDataException);
            }
            catch (CyclicParentChildHierarchyException cyclicHierarchyException)
            {
                BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION, BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, cyclicHierarchyException, null);
                RaiseError(binaryDataException);
            }
            catch (InvalidSubtaskException invalidTaskException)
            {
                BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION, BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, invalidTaskException, null);
                RaiseError(binaryDataException);
            }

        }

        public Dictionary<string, object> getInputContext()
        {
            return InputContext;
        }
        public override void Execute()
        {
            setUpListeners();
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask execute] - Firing off the Download task.. ");
            // Listeners are registered before base.Execute, so the persister is subscribed before
            // the network task can publish a chunk.
            base.Execute();
        }
        public override void Pause()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask pause] - Pausing the Download task.. ");
            // Only the network task is paused. The persister stops when it receives the PAUSED
            // event and its empty marker.
            networkTask.Pause();
        }
        public override void Stop()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask stop] - Stopping the Download task.. ");
            // Stop is forwarded only to the network task, and the persister reacts to its
            // resulting state.
            networkTask.Stop();
        }

        private void setUpListeners()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DownloadTask setUpListeners] -> Registering DataPersistentTask as listener to NetworkTask..");
            networkTask.SubscribeForTaskUpdates(dpTask);
        }

        /**
         * Receives taskEvents from DataPersistentTask.
         * Use DataPersistentTask as source for errored and ended conditions, because DataPersistentTask passes the blob metrics in context variable.
         * @Params : taskEvent This is the received task event
         */
        public override void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (synchronized)
            {
                if (taskEvent == null)
                {
                    return;
                }
                KSTask eventSourceTask = taskEvent.EventSourceTask;
                // Persistence-task events drive this task's state, because that task carries the
                // download metrics in its output context; a network-task event counts only when it
                // ends after the persister (below).
                if (eventSourceTask.Name.Equals(dpTaskName, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (taskEvent.CurrentTaskState == TaskState.Errored)
                    {
                        BinaryLogger.getSharedInstance.LogWarning("[DownloadTask taskEventReceived] DataPersistentTask got errored " + eventSourceTask);
                        // Logs this task's own error context, not the context carried by the
                        // event.
                        BinaryLogger.getSharedInstance.LogDebug("[DownloadTask taskEventReceived] Error context is " + errorContext);
                        HandleTaskError(eventSourceTask);
                    }
                    else if (taskEvent.CurrentTaskState == TaskState.Ended)
                    {
                        // The output context is taken before the state decision, so the metrics
                        // are available whichever state follows.
                        outputContext = taskEvent.OutputContext;
                        BinaryLogger.getSharedInstance.LogInfo("[DownloadTask taskEventReceived] DataPersistentTask got ended " + eventSourceTask);
                        BinaryLogger.getSharedInstance.LogDebug("[DownloadTask taskEventReceived] Received " + networkTask.State + " state for networktask !!");
                        handleDownloadTaskEndedEvent(taskEvent);
                    }

                }
                // The network task may end just after the persister did; its end then completes
                // the download.
                else if (eventSourceTask == networkTask && taskEvent.CurrentTaskState == TaskState.Ended && dpTask.State == TaskState.Ended)
                {
                    outputContext = dpTask.OutputContext.GetShallowCopy();
                    handleDownloadTaskEndedEvent(taskEvent);
                }

            }
        }

        /** There may be a scenario where DataPersisterTask has ended but still NetworkTask is still in a RUNNING state
        * In this case networkTask may or may not encounter Errored condition.
        */
        private void handleDownloadTaskEndedEvent(TaskEvent taskEvent)
        {
            KSTask eventSourceTask = taskEvent.EventSourceTask;
            // The persister ending does not say why. The network task's state decides whether the
            // download ended, paused, was cancelled or failed. Any other state, such as RUNNING,
            // leaves this task's state unchanged until the network task's own end arrives; once
            // this task has left RUNNING, nothing changes.
            if (State != TaskState.Started)
            {
                return;
            }
            switch (networkTask.State)
            {
                case TaskState.Cancelled:
                    State = TaskState.Cancelled;
                    break;
                case TaskState.Paused:
                    State = TaskState.Paused;
                    break;
                case TaskState.Errored:
                    BinaryLogger.getSharedInstance.LogWarning("[DownloadTask taskEventReceived] Error context is " + taskEvent.ErrorContext);
                    HandleTaskError(eventSourceTask);
                    break;
                case TaskState.Ended:
                    BinaryLogger.getSharedInstance.LogInfo("[DownloadTask taskEventRecevied] Download Task completed.." + taskEvent.OutputContext);
                    State = TaskState.Ended;
                    break;
                default:
                    break;
            }
        }

        public void scheduleTaskToStart()
        {
            // Only marks the task scheduled (NotStarted). It does not run Execute.
            State = TaskState.NotStarted;
        }
        
    }
}
