/*
 * After an upload, saves the server's updates through the syncable object, drops the object's
 * upload cache entry, and records the persistence time in the session stats. ValidateInput unpacks
 * the input context and must run before Execute, and only a missing sync object is rejected. The
 * end-of-upload notification is posted only when persistence does not raise an error.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.Stats;
using OfflineObjects.UploadCache;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;

namespace OfflineObjects.Subtasks.SyncUploadSubtasks
{
    internal class KSUploadChangesCommitterTask : KSTask
    {
        private ISyncableObject syncObject;
        private bool areThereChangesToUpload;
        private KSSyncBatch uploadStats;
        private KSStats stats;

        /// <summary>
        /// An exception during unpacking is logged as a warning rather than thrown, so validation
        /// then judges syncObject alone.
        /// </summary>
        private void UnpackInputs()
        {
            try
            {
                DictionaryUtility.TryGetValue<string, ISyncableObject>(InputContext, "SyncObject", out syncObject);
                DictionaryUtility.TryGetValue<string, bool>(InputContext, "areThereChangesToUpload", out areThereChangesToUpload);
                DictionaryUtility.TryGetValue<string, KSSyncBatch>(InputContext, "uploadStats", out uploadStats);
                DictionaryUtility.TryGetValue<string, KSStats>(InputContext, "syncStats", out stats);
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogWarning(Name, ex.ToString(), "UnpackInputs");
            }
        }

        public override void ValidateInput()
        {
            UnpackInputs();

            if (syncObject == null)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError", "Invalid value for parameters while setting up tasks", new InvalidTaskInputException(Name, ID, null));
            }
        }

        public override void Execute()
        {
            long dataPersistenceExecutionStartTimeInTicks = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogTrace("Start");

            // When the flag is false, persistence and cache removal are skipped, but timing, stats
            // and the end notification still run.
            if (areThereChangesToUpload)
            {
                try
                {
                    syncObject.PersistUpdatesFromUploadResponse();
                    // The cache entry is removed only after persisting succeeds, so a failed
                    // persist leaves it in place.
                    KSUploadCacheManager.Instance.Remove(syncObject.FullyQualifiedName);
                }
                catch (KSOfflineObjectsException ex)
                {
                    KSSyncLogger.Instance.LogError("Error while trying to persists records for object: " + syncObject.FullyQualifiedName + " with error " + ex.Message);
                    RaiseError(ex);
                    // Returning here skips the stats update, the task end and the end
                    // notification.
                    return;
                }
            }
            ulong dataPersistenceExecutionDurationInMilliSeconds = PerformanceUtils.GetElapsedTime((ulong)dataPersistenceExecutionStartTimeInTicks);
            KSSyncLogger.Instance.LogTrace(dataPersistenceExecutionDurationInMilliSeconds + " ms");

            //Update Stats
            if (uploadStats != null && stats != null)
            {
                KSStatsUtils.SetDataPersistenceTimeForGivenBatch(uploadStats, dataPersistenceExecutionDurationInMilliSeconds);
                stats.SyncStats.AddUploadBatchStats(uploadStats);
            }
            State = TaskState.Ended;
            // Posted after the task is marked Ended; stats may be null here.
            KSSyncUtils.PostUploadEndEventNotification(syncObject, KSSyncSessionPhase.Upload, KSSyncSessionState.Ended, stats);
        }
    }
}
