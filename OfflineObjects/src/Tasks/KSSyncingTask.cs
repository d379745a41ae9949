/*
 * Runs one sync of a syncable object. It records the start time, posts a sync-started
 * notification, and puts the sync object and stats into the input context. The syncType option
 * picks which of two stages run, batched upload and batched download, and a per-object setting
 * decides whether an upload-cache replay stage runs too. The chosen stages are added as subtasks
 * and chained in a fixed order: cache, then upload, then download, so each stage starts only after
 * the previous one. ValidateInput only reads the completion handler from the input context.
 */
#pragma warning disable 1591

namespace OfflineObjects.Tasks
{
    internal class KSSyncingTask : TaskFramework.Core.KSTask
    {
        #region private members

        KSBatchUploaderTask uploadTask;
        KSBatchDownloaderTask downloadTask;
        OfflineObjects.Interfaces.Objects.ISyncableObject syncObject;
        OfflineObjects.Interfaces.Handlers.KSCompletionCallback completionHandler;
        bool isDownloadEnabled;
        bool isUploadEnabled;
        bool isUploadCacheEnabled;
        /// <summary>
        /// Null unless the upload cache is enabled for this sync object; SetUpTaskDependencies
        /// reads it only under that same flag.
        /// </summary>
        KSUploadCacheProcessingTask cacheProcessingTask;
        #endregion

        public KSSyncingTask(OfflineObjects.Interfaces.Objects.ISyncableObject syncableObject, System.Collections.Generic.Dictionary<string, object> options) : base("SyncTask")
        {
            try
            {
                syncObject = syncableObject;
                OfflineObjects.Stats.KSStats stats = new OfflineObjects.Stats.KSStats();
                stats.SyncStats = new OfflineObjects.Stats.KSSyncStats();
                // Local-time ticks, in 100-nanosecond units counted from year 1, cast to ulong.
                stats.SyncStats.StartTime = (ulong)System.DateTime.Now.Ticks;
                stats.SyncStats.Name = syncableObject.FullyQualifiedName;
                // Posted before any subtask is built, so a setup failure that follows still comes
                // after a started notification.
                OfflineObjects.Utils.KSSyncUtils.PostSyncSessionStartEventNotification(syncableObject, OfflineObjects.Constants.KSSyncSessionPhase.Sync, OfflineObjects.Constants.KSSyncSessionState.Started, stats);
                InputContext.Add("SyncObject", syncableObject);
                InputContext.Add("syncStats", stats);
                // Must come after syncObject is assigned, because the upload-cache flag is looked
                // up for that field.
                PopulateTaskStructureFlags(options);
                SetupSubTasks();
            }
            catch (System.Exception ex)
            {
                throw new OfflineObjects.Exceptions.KSOfflineObjectsException(OfflineObjects.Constants.KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", "Error setting up syncing task", ex);
            }
        }

        void PopulateTaskStructureFlags(System.Collections.Generic.Dictionary<string, object> options)
        {
            string syncType = SDKCommons.CommonUtility.DictionaryUtility.GetValueForKey(options, "syncType") as string;
            // A missing or unrecognized syncType falls to default and enables both upload and
            // download, the same as fullSync. A flag that is not set here stays false.
            switch (syncType)
            {
                case "uploadOnly":
                    isUploadEnabled = true;
                    break;

                case "downloadOnly":
                    isDownloadEnabled = true;
                    break;

                case "fullSync":
                    isDownloadEnabled = true;
                    isUploadEnabled = true;
                    break;

                default:
                    isDownloadEnabled = true;
                    isUploadEnabled = true;
                    break;
            }

            // Decided per sync object and independent of syncType, so even a downloadOnly sync can
            // run the cache stage first.
            isUploadCacheEnabled = OfflineObjects.Setup.KSSetupManager.Instance.IsUploadCacheEnabledForSyncObject(syncObject);
        }

        void SetupSubTasks()
        {
            try
            {
                // Subtasks are added in the same order that SetUpTaskDependencies chains them.
                if (isUploadCacheEnabled)
                {
                    cacheProcessingTask = new KSUploadCacheProcessingTask(syncObject);
                    AddSubTask(cacheProcessingTask);
                }
                if (isUploadEnabled)
                {
                    uploadTask = new KSBatchUploaderTask(new KSSyncUploadTask(syncObject));
                    AddSubTask(uploadTask);
                }
                if (isDownloadEnabled)
                {
                    downloadTask = new KSBatchDownloaderTask(new KSSyncDownloadTask(syncObject));
                    AddSubTask(downloadTask);
                }
                SetUpTaskDependencies();
            }
            catch (TaskFramework.Exceptions.TaskException ex)
            {
                throw new OfflineObjects.Exceptions.KSOfflineObjectsException(OfflineObjects.Constants.KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", "Invalid value for parameters while setting up tasks", ex);
            }
        }

        void SetUpTaskDependencies()
        {
            try
            {
                System.Collections.Generic.List<TaskFramework.Core.KSTask> tasks = new System.Collections.Generic.List<TaskFramework.Core.KSTask>();

                if (isUploadCacheEnabled)
                {
                    tasks.Add(cacheProcessingTask);
                }

                if (isUploadEnabled)
                {
                    tasks.Add(uploadTask);
                }
                if (isDownloadEnabled)
                {
                    tasks.Add(downloadTask);
                }

                // Links each task to the one before it: with all three enabled, this makes upload
                // wait for cache and download wait for upload. A single task gets no dependency,
                // and an empty list adds nothing.
                for (int index = 1; index < tasks.Count; index++)
                    AddDependencyBetween(tasks[index - 1], tasks[index]);
            }
            catch (TaskFramework.Exceptions.TaskException ex)
            {
                throw new OfflineObjects.Exceptions.KSOfflineObjectsException(OfflineObjects.Constants.KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", "Invalid value for parameters while setting up tasks", ex);
            }
        }
        #region overridden methods

        public override void ValidateInput()
        {
            UnpackInputContext();
        }
        #endregion

        #region private helper methods

        private void UnpackInputContext()
        {
            // The as cast gives null when the stored value is not a KSCompletionCallback.
            completionHandler = SDKCommons.CommonUtility.DictionaryUtility.GetValueForKey(InputContext, "completionHandler") as OfflineObjects.Interfaces.Handlers.KSCompletionCallback;
        }

        #endregion
    }
}
