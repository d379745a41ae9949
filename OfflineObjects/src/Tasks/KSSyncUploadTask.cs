/*
 * Builds the upload half of a sync: upload client changes, invoke the sync delegate, then commit
 * the uploaded changes. The subtasks are chained so each waits for the previous one. The input
 * context gets the sync object and a fresh batch parameters object. KSBatchUploaderTask, which
 * wraps this task in KSSyncingTask, increments that object's batch number between runs. Any setup
 * failure becomes a KSOfflineObjectsException with the invalid-parameters code.
 */
#pragma warning disable 1591

namespace OfflineObjects.Tasks
{
    internal class KSSyncUploadTask : TaskFramework.Core.KSTask
    {
        #region initializers
        internal KSSyncUploadTask(OfflineObjects.Interfaces.Objects.ISyncableObject syncObject) : base("SyncUploadTask")
        {
            try
            {
                InputContext.Add("SyncObject", syncObject);
                // The params are built from the same sync object, and the batch loop later reads
                // this entry back by the "uploadBatchParams" key.
                InputContext.Add("uploadBatchParams", new OfflineObjects.RequestResponseMetadata.KSUploadBatchParams(syncObject));
                SetupSubTasks();
            }
            catch (System.Exception ex)
            {
                // Every exception is rewrapped here without a log, unlike the download task, which
                // logs TaskException first.
                throw new OfflineObjects.Exceptions.KSOfflineObjectsException(OfflineObjects.Constants.KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", "Invalid value for parameters while setting up tasks", ex);
            }
        }
        #endregion

        #region private helper methods

        internal void SetupSubTasks()
        {
            OfflineObjects.Subtasks.SyncUploadSubtasks.KSClientChangeUploaderTask changePublisher = new OfflineObjects.Subtasks.SyncUploadSubtasks.KSClientChangeUploaderTask();
            OfflineObjects.Subtasks.KSSyncDelegateInvokerTask syncDelegateInvoker = new OfflineObjects.Subtasks.KSSyncDelegateInvokerTask();
            OfflineObjects.Subtasks.SyncUploadSubtasks.KSUploadChangesCommitterTask uploadChangesCommitter = new OfflineObjects.Subtasks.SyncUploadSubtasks.KSUploadChangesCommitterTask();
            System.Collections.Generic.List<TaskFramework.Core.KSTask> subtasksList = new System.Collections.Generic.List<TaskFramework.Core.KSTask>();

            subtasksList.Add(changePublisher);
            subtasksList.Add(syncDelegateInvoker);
            subtasksList.Add(uploadChangesCommitter);
            AddSubTasks(subtasksList);
            // Chaining the three subtasks means the committer only runs after the uploader and the
            // delegate invoker have both finished.
            AddDependencyBetween(changePublisher, syncDelegateInvoker);
            AddDependencyBetween(syncDelegateInvoker, uploadChangesCommitter);
        }
        #endregion
    }
}
