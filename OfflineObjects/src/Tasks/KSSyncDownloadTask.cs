/*
 * Builds the download half of a sync as a fixed chain of three subtasks: fetch delta changes,
 * invoke the sync delegate, then commit the downloaded changes. Each subtask depends on the one
 * before it. The sync object and a default batch number are placed in the input context for the
 * subtasks to read. Any setup failure is rewrapped as a KSOfflineObjectsException with the
 * invalid-parameters code.
 */
#pragma warning disable 1591

namespace OfflineObjects.Tasks
{
    internal class KSSyncDownloadTask : TaskFramework.Core.KSTask
    {
        #region initializers

        public KSSyncDownloadTask(OfflineObjects.Interfaces.Objects.ISyncableObject syncObject) : base("SyncDownloadTask")
        {
            try
            {
                InputContext.Add("SyncObject", syncObject);
                InputContext.Add("downloadBatchNumber", OfflineObjects.Constants.KSConstants.DefaultBatchNumber);
                SetupSubtasks();
            }
            catch (System.Exception ex)
            {
                // TaskException failures are logged before being rewrapped; every other exception
                // is rewrapped without a log, and the original is kept as the inner exception.
                if (ex is TaskFramework.Exceptions.TaskException)
                {
                    OfflineObjects.Logger.KSSyncLogger.Instance.LogError("Error Occured in setting SyncDownloadTask Task");
                }
                throw new OfflineObjects.Exceptions.KSOfflineObjectsException(OfflineObjects.Constants.KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", "Invalid value for parameters while setting up tasks", ex);
            }
        }

        #endregion

        #region private helper methods

        void SetupSubtasks()
        {
            OfflineObjects.Subtasks.SyncDownloadSubTask.KSDeltaChangesDownloaderTask deltaChangesDownloader = new OfflineObjects.Subtasks.SyncDownloadSubTask.KSDeltaChangesDownloaderTask();
            OfflineObjects.Subtasks.KSSyncDelegateInvokerTask syncDelegateInvoker = new OfflineObjects.Subtasks.KSSyncDelegateInvokerTask();
            OfflineObjects.Subtasks.SyncDownloadSubTask.KSDownloadChangesCommitterTask deltaCommitter = new OfflineObjects.Subtasks.SyncDownloadSubTask.KSDownloadChangesCommitterTask();

            AddSubTasks(new System.Collections.Generic.List<TaskFramework.Core.KSTask> { deltaChangesDownloader, syncDelegateInvoker, deltaCommitter });
            // These two dependencies make the three subtasks run strictly in sequence, so the
            // committer runs only after the delegate invoker has handled the downloaded changes.
            AddDependencyBetween(deltaChangesDownloader, syncDelegateInvoker);
            AddDependencyBetween(syncDelegateInvoker, deltaCommitter);
        }
        #endregion
    }
}
