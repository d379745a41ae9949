/*
 * Shared sync helpers that post progress events for session, upload and download phases, convert
 * task failures into KSOfflineObjectsException, normalise boolean values and map type names onto
 * attribute data types. Each public Post...EventNotification method first asks the syncable object
 * whether it has progress listeners. Only if it does, it builds a context dictionary from the
 * given stats and passes it to the object's own SyncProgressEventNotification.
 * SendSyncProgressEventNotification separately stamps phase, state and name into a context and
 * hands the listener call to KSDelegateQueueExecutor.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Stats;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using TaskFramework.Exceptions;

namespace OfflineObjects.Utils
{
    internal class KSSyncUtils
    {
        internal static bool IsSyncPossibleNowOnObject(ISyncableObject syncableObject)
        {
            return syncableObject.IsSyncPermittedNow();
        }

        private static void PostProgressNotification(ISyncableObject syncObject, KSSyncSessionPhase syncPhase, KSSyncSessionState state, Dictionary<string, object> context)
        {
            // The object itself delivers the event and is passed in as the event source.
            syncObject.SyncProgressEventNotification(syncObject, syncPhase, state, context);
        }

        internal static KSOfflineObjectsException GetSyncExceptionFromTaskErrorContext(IDictionary<string, object> taskErrorContext)
        {
            // The indexer needs an ErrorContext entry. If that value is not a List<Exception>,
            // errors is null and the method returns null.
            var errors = taskErrorContext["ErrorContext"] as List<Exception>;
            KSOfflineObjectsException syncException = null;

            // Only the first exception is converted and later ones are ignored. An empty list also
            // yields null.
            if (errors != null && errors.Count > 0)
            {
                // An existing KSOfflineObjectsException is returned as the same instance rather
                // than wrapped.
                if (errors[0] is KSOfflineObjectsException)
                {
                    syncException = errors[0] as KSOfflineObjectsException;
                }
                else if (errors[0] is SDKCommons.Exceptions.BaseException)
                {
                    SDKCommons.Exceptions.BaseException ex = errors[0] as SDKCommons.Exceptions.BaseException;
                    // Code, domain, message and UserInfo are carried over, and the original
                    // becomes the inner exception.
                    syncException = new KSOfflineObjectsException(ex.ErrorCode, ex.Domain, ex.Message, ex);
                    syncException.UserInfo = ex.UserInfo;
                }
                else if (errors[0] is TaskException)
                {
                    TaskException taskException = errors[0] as TaskException;
                    // A TaskException contributes its code and domain, but no UserInfo is copied.
                    syncException = new KSOfflineObjectsException(taskException.ErrorCode, taskException.ErrorDomain, taskException.Message, taskException);
                }
                else
                {
                    Exception ex = errors[0];
                    // Any other exception type gets the generic internal error code and the
                    // OfflineObjectsError domain, and only its message is kept.
                    syncException = new KSOfflineObjectsException(KSSyncErrorCodes.InternalGenericError, "OfflineObjectsError", ex.Message, ex);
                }
            }
            return syncException;
        }

        internal static void PostUploadStartEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncSessionPhase, KSSyncSessionState syncSessionState, KSSyncBatch uploadStats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (uploadStats != null)
                {
                    // The unsigned batch number is cast to int. The key is absent when no stats
                    // are passed.
                    context.Add("batchNumber", (int)uploadStats.BatchNumber);
                }
                PostProgressNotification(syncableObject, syncSessionPhase, syncSessionState, context);
            }
        }

        internal static void PostUploadProgressEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncSessionPhase, KSSyncSessionState syncSessionState, KSSyncBatch uploadStats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (uploadStats != null)
                {
                    // totalRecordsToUpload is the record count of this one batch, not of the whole
                    // session.
                    context.Add("totalRecordsToUpload", (int)uploadStats.NumberOfRecords);
                    context.Add("batchNumber", (int)uploadStats.BatchNumber);
                }
                PostProgressNotification(syncableObject, syncSessionPhase, syncSessionState, context);
            }
        }

        internal static void PostUploadEndEventNotification(ISyncableObject syncObject, KSSyncSessionPhase syncSessionPhase, KSSyncSessionState syncSessionState, KSStats stats)
        {
            if (syncObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (stats != null)
                {
                    List<KSSyncBatch> uploadBatch = stats.SyncStats.UploadStats;
                    // batchNumber is the number of recorded upload batches, and the record total
                    // comes from the last one. With three batches it sends 3 and reads index 2, so
                    // at least one batch must have been recorded.
                    int batchNumber = uploadBatch.Count;
                    //reduce 1 to get actual count as batch number is 0th based always. So increase now
                    context.Add("batchNumber", batchNumber);
                    context.Add("totalUploadedRecords", (int)uploadBatch[batchNumber - 1].NumberOfRecords);
                }
                PostProgressNotification(syncObject, syncSessionPhase, syncSessionState, context);
            }
        }

        internal static void PostSyncSessionStartEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncPhase, KSSyncSessionState syncState, KSStats stats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (stats != null)
                {
                    // The start time is converted from ticks to milliseconds and cast through long
                    // so it has no fraction, then sent as a double.
                    context.Add("startTime", (double)(long)PerformanceUtils.NormalizeTicksToMilliseconds(stats.SyncStats.StartTime));
                    // This count comes from the object's ObjectNames, not from the stats.
                    context.Add("totalObjectsToSync", syncableObject.ObjectNames.Count);
                }
                PostProgressNotification(syncableObject, syncPhase, syncState, context);
            }
        }

        internal static void PostSyncSessionEndEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncPhase, KSSyncSessionState syncState, KSStats stats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>(8);
                if (stats != null)
                {
                    // Elapsed time goes out as a whole-number double and totals as int, matching
                    // the numeric types of the start event.
                    context.Add("syncElapsedTime", (double)(long)stats.SyncStats.SyncElapsedTime);
                    context.Add("totalUploadedRecords", (int)stats.SyncStats.TotalRecordsUploaded);
                    context.Add("totalDownloadedRecords", (int)stats.SyncStats.TotalRecordsDownloaded);
                }
                PostProgressNotification(syncableObject, syncPhase, syncState, context);
            }
        }

        internal static void PostDownloadStartEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncPhase, KSSyncSessionState syncState, Stats.KSSyncBatch downloadStats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (downloadStats != null)
                {
                    // Indexer assignment acts like Add here because the dictionary is new.
                    context["batchNumber"] = (int)downloadStats.BatchNumber;
                }
                PostProgressNotification(syncableObject, syncPhase, syncState, context);
            }
        }

        internal static void PostDownloadProgressEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncPhase, KSSyncSessionState syncState, Stats.KSSyncBatch downloadStats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (downloadStats != null)
                {
                    context.Add("batchNumber", (int)downloadStats.BatchNumber);
                }
                PostProgressNotification(syncableObject, syncPhase, syncState, context);
            }
        }
        internal static void PostDownloadEndEventNotification(ISyncableObject syncableObject, KSSyncSessionPhase syncPhase, KSSyncSessionState syncState, KSStats stats)
        {
            if (syncableObject.AreThereAnyListenersForSyncProgressEvents())
            {
                var context = new Dictionary<string, object>();
                if (stats != null)
                {
                    List<KSSyncBatch> downloadBatches = stats.SyncStats.DownloadStats;
                    int batchNumber = downloadBatches.Count;
                    // Counting works as in the upload end event: the batch count becomes
                    // batchNumber and the last batch's records become the total, so at least one
                    // download batch is required.
                    context["totalDownloadedRecords"] = (int)downloadBatches[batchNumber - 1].NumberOfRecords;
                    // Reduce 1 to get actual count as batch number is 0th based always. So increase now
                    context["batchNumber"] = batchNumber;
                }
                PostProgressNotification(syncableObject, syncPhase, syncState, context);
            }
        }

        internal static string ConvertBooleanFieldValueToString(object valueObject)
        {
            if (valueObject == null)
            {
                // A null value becomes the literal text "null", not a null reference.
                return "null";
            }
            else
            {
                bool parsedValue;
                // "1" or any casing of true (Boolean.TryParse also allows surrounding spaces)
                // gives "1". Anything else, such as "0", "yes" or "2", gives "0".
                int queryValue = ((valueObject.ToString().Equals("1")) || (Boolean.TryParse(valueObject.ToString(), out parsedValue) && parsedValue)) ? 1 : 0;
                return queryValue.ToString();
            }
        }

        internal static object ConvertBooleanFieldValueToStringObject(object valueObject)
        {
            if (valueObject == null)
            {
                // Unlike ConvertBooleanFieldValueToString, null stays a real null here. Non-null
                // values follow the same 1/0 rule.
                return valueObject;
            }
            else
            {
                //false is 0, true is 1
                bool parsedValue;
                int queryValue = ((valueObject.ToString().Equals("1")) || (Boolean.TryParse(valueObject.ToString(), out parsedValue) && parsedValue)) ? 1 : 0;
                return queryValue.ToString();
            }
        }
        internal static KSObjectAttributeDataType DataTypeFromString(string dataTypeString)
        {
            KSObjectAttributeDataType returnDataType;
            // Matching ignores case through ToUpper, and the input must not be null. Synonyms
            // share a type: NUMBER and NUMERIC map to Numeric, and BLOB and BINARY map to Blob.
            switch (dataTypeString.ToUpper())
            {
                case "INTEGER":
                    returnDataType = KSObjectAttributeDataType.Integer;
                    break;

                case "NUMBER":
                case "NUMERIC":
                    returnDataType = KSObjectAttributeDataType.Numeric;
                    break;

                case "BOOLEAN":
                    returnDataType = KSObjectAttributeDataType.Boolean;
                    break;

                case "BLOB":
                case "BINARY":
                    returnDataType = KSObjectAttributeDataType.Blob;
                    break;

                case "DATE":
                    returnDataType = KSObjectAttributeDataType.Date;
                    break;

                case "REAL":
                    returnDataType = KSObjectAttributeDataType.Real;
                    break;

                case "NULL":
                    returnDataType = KSObjectAttributeDataType.Null;
                    break;

                default:
                    // Any name not listed, such as "varchar", falls back to Text.
                    returnDataType = KSObjectAttributeDataType.Text;
                    break;
            }
            return returnDataType;
        }

        internal static void SendSyncProgressEventNotification(ISyncableObject syncObject, ISyncProgressEventListener syncProgressEventListener, KSSyncSessionPhase syncPhase, KSSyncSessionState state, Dictionary<string, object> context)
        {
            try
            {
                // With a null listener nothing happens, and the context is left untouched.
                if (syncProgressEventListener != null)
                {
                    // These entries are written into the caller's own dictionary and overwrite any
                    // existing phase, state or name keys.
                    context.AddOrUpdateDictionary("phase", syncPhase.ToString());
                    context.AddOrUpdateDictionary("state", state.ToString());
                    var objectName = syncObject.FullyQualifiedName;
                    if (objectName != null)
                    {
                        // The listener gets the short object name derived from the fully qualified
                        // one. A null full name stays null.
                        objectName = KSMetadataUtils.ObjectNameFromFullyQualifiedName(objectName);
                    }
                    context.AddOrUpdateDictionary("name", objectName);
                    // The listener is handed to KSDelegateQueueExecutor rather than called
                    // directly, and the closure captures this same context instance, not a copy.
                    var queueExecutorProgressUpdate = new KSDelegateQueueExecutor.ExecutorMethod(() =>
                    {
                        syncProgressEventListener.SyncProgressEventNotification(syncPhase, state, context);
                    });
                    KSDelegateQueueExecutor.Instance.Enqueue(queueExecutorProgressUpdate);
                }
            }
            catch (Exception e)
            {
                // Failures while preparing or queuing the notification are logged and not passed
                // to the caller. Errors thrown later inside the queued listener are outside this
                // try.
                KSSyncLogger.Instance.LogError("Attempt to send a notification failed with error : " + e.ToString());
            }
        }
    }
}
