/*
 * Saves one downloaded batch through the syncable object and closes that batch's statistics.
 * ValidateInput must run first, because it unpacks the input context into fields and rejects a
 * missing object or missing response metadata. Execute then copies the batch number, "bc" and the
 * more-records flag to the output context, asks the object to persist its changes with the
 * metadata's sync context, and ends the task. Timing, stats and the end notification are handled
 * in a finally block, so they run whether persistence succeeds or raises an error.
 */
using System;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Stats;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;

namespace OfflineObjects.Subtasks.SyncDownloadSubTask
{
    internal class KSDownloadChangesCommitterTask : KSTask
    {
        /* This task is responsible for committing all data to the database.*/
        private ISyncableObject syncObject;
        private KSDownloadResponseMetadata downloadResponseMetadata;
        private KSSyncBatch downloadStats;
        /// <summary>
        /// May stay null; batch stats are then not recorded, but the end notification is still
        /// posted, with a null stats argument.
        /// </summary>
        private KSStats stats;

        public KSDownloadChangesCommitterTask() : base("DownloadChangesCommitterTask") { }

        /// <summary>
        /// Each lookup uses an as cast, so a missing or wrongly typed entry leaves its field null;
        /// only syncObject and downloadResponseMetadata are checked afterwards.
        /// </summary>
        private void UnpackInputs()
        {
            syncObject = DictionaryUtility.GetValueForKey(InputContext, "SyncObject") as ISyncableObject;
            downloadResponseMetadata = DictionaryUtility.GetValueForKey(InputContext, "downloadResponseMetadata") as KSDownloadResponseMetadata;
            downloadStats = DictionaryUtility.GetValueForKey(InputContext, "downloadStats") as KSSyncBatch;
            stats = DictionaryUtility.GetValueForKey(InputContext, "syncStats") as KSStats;
        }

        public override void ValidateInput()
        {
            UnpackInputs();
            if (syncObject == null)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError",
                    "SyncObject is null." + "Caused By TaskName :"
                    + Name + " ID :" + ID);
            }
            if (downloadResponseMetadata == null)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError",
                    "DownloadResponseMetadata is null." + "Caused By TaskName :" + Name + " ID :" + ID);
            }

        }

        public override void Execute()
        {
            long downloadCommiterExecutionStartTimeInTicks = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogTrace("Started");
            try
            {
                KSSyncContext kSyncContext = downloadResponseMetadata.SyncContext;
                // These outputs are written before persistence, so they are present even when
                // persisting fails.
                DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadBatchNumber",
                    DictionaryUtility.GetValueForKey(InputContext, "downloadBatchNumber"));
                DictionaryUtility.AddOrUpdateDictionary(outputContext, "bc",
                    DictionaryUtility.GetValueForKey(InputContext, "bc"));
                DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords",
                    downloadResponseMetadata.HasMoreRecords);
                syncObject.PersistDownloadChangesWithDeltaContext(kSyncContext);
                State = TaskState.Ended;
            }
            catch (KSOfflineObjectsException ex)
            {
                RaiseError(ex);
            }
            finally
            {
                // The measured time covers both the output copying and the persistence call.
                ulong downloadCommiterExecutionDurationInMilliSeconds = PerformanceUtils.GetElapsedTime((ulong)downloadCommiterExecutionStartTimeInTicks);
                KSSyncLogger.Instance.LogInfo(downloadCommiterExecutionDurationInMilliSeconds + " ms");
                if (stats != null)
                {
                    KSStatsUtils.SetDataPersistenceTimeForGivenBatch(downloadStats, downloadCommiterExecutionDurationInMilliSeconds);
                    // The last-batch flag is the inverse of HasMoreRecords: with HasMoreRecords
                    // true the batch is flagged as not last, and with false it is flagged as last.
                    if (downloadResponseMetadata.HasMoreRecords)
                    {
                        KSStatsUtils.SetLastBatchFlagForGivenBatch(downloadStats, false);
                    }
                    else
                    {
                        KSStatsUtils.SetLastBatchFlagForGivenBatch(downloadStats, true);
                    }
                    //update stats
                    stats.SyncStats.AddDownloadBatchStats(downloadStats);
                }

                KSSyncLogger.Instance.LogInfo("Number of batches downloaded for " + syncObject.FullyQualifiedName + " are: " + DictionaryUtility.GetValueForKey(InputContext, "downloadBatchNumber"));
                KSSyncUtils.PostDownloadEndEventNotification(syncObject, KSSyncSessionPhase.Download, KSSyncSessionState.Ended, stats);
            }
        }
    }
}
