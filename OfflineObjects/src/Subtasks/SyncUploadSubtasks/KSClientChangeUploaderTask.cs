/*
 * Builds one upload batch of a syncable object's local changes, sends it, and turns the server
 * response into output context for the task that follows. Execute reads the object, batch
 * parameters and sync options from InputContext and has the object build the request. It then sets
 * hasMoreRecords, either from the hierarchy pass count or by trimming the records to the batch
 * size and comparing row ids, and records stats. It then either posts through UploadDataForObject
 * or fills empty outputs and ends or errors the task at once. The network callback reads the
 * fields Execute and UploadDataForObject set, so it depends on them having run first; it ends the
 * task or raises an error, and may clear the upload cache.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Setup;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Stats;
using OfflineObjects.UploadCache;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;

namespace OfflineObjects.Subtasks.SyncUploadSubtasks
{
    /// <summary>
    /// Task for adding client changes to the sync request
    /// </summary>
    internal class KSClientChangeUploaderTask : KSTask, INetworkSyncCallback
    {
        /// <summary>
        /// Set in Execute and read again in the network callback to check upload-cache settings and
        /// name the cache entry to remove.
        /// </summary>
        private ISyncableObject syncObject = null;
        /// <summary>
        /// A fresh stats batch is created on each Execute; timings, counts and the last-batch flag
        /// gather here and are published under UploadStats.
        /// </summary>
        private KSSyncBatch uploadStats = null;
        /// <summary>
        /// Taken from InputContext and changed in place (batch size, free slots, last row id), then
        /// written back to the output context so the next batch sees the updates.
        /// </summary>
        private KSUploadBatchParams uploadBatchParams = null;
        /// <summary>
        /// Tick count taken just before the post; the callback turns it into the network duration.
        /// </summary>
        long uploadNetworkDurationStartTime = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        internal KSClientChangeUploaderTask() : base("ClientChangeUploaderTask")
        {
        }

        /// <summary>
        /// 	This method is for validating input context before proceeding with task execution
        /// </summary>
        public override void ValidateInput()
        {
            // Only the SyncObject key is checked here; Execute reads uploadBatchParams and
            // syncOptions directly and casts them with as, so a wrong type there shows up as a
            // null.
            if (!DictionaryUtility.TryGetValue(InputContext, "SyncObject", out object syncableObject))
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters, "OfflineObjectsError",
                    "Invalid value for parameters while setting up tasks", new InvalidTaskInputException(Name, ID, null));
            }
        }

        /// <summary>
        /// 	This method contains key logic of this task, It is implementing upload of client changes
        /// </summary>
        public override void Execute()
        {
            try
            {
                // Start of the request-creation timer; the elapsed time is logged and stored as
                // the request creation time once the request is ready.
                ulong startTicks = (ulong)DateTime.Now.Ticks;
                KSSyncLogger.Instance.LogTrace("Started");
                uploadStats = new KSSyncBatch();

                syncObject = InputContext["SyncObject"] as ISyncableObject;

                uploadBatchParams = InputContext["uploadBatchParams"] as KSUploadBatchParams;

                Dictionary<string, object> syncOptions = InputContext["syncOptions"] as Dictionary<string, object>;

                // A batch size of 0 is used when the option is absent; a value that int.Parse
                // rejects throws, and the general catch below wraps it as SyncUploadError.
                int uploadBatchSize = 0;
                if (DictionaryUtility.TryGetValue(syncOptions, KSPublicConstants.UploadBatchSize, out object uploadBatchSizeValue))
                    uploadBatchSize = int.Parse(uploadBatchSizeValue.ToString());

                uploadBatchParams.UploadBatchSize = uploadBatchSize;

                // For hierarchical objects, every slot in the batch starts out free before the
                // request is built.
                if (KSMetadataUtils.DoesHierarchyExistInSyncableObject(syncObject))
                {
                    uploadBatchParams.NumberOfFreeSlotsInCurrentBatch = uploadBatchSize;
                }

                // The object builds the whole request from the stats, the batch parameters and the
                // full input context: change flag, body, headers, query params and url.
                Dictionary<string, object> uploadRequestParams = syncObject.CreateUploadRequest(uploadStats,
                        uploadBatchParams, InputContext);

                bool areThereChangesToUpload = false;

                // were there any upload changes?
                if (DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.AreThereChangesToUpload, out object areThereChangesToUploadValue))
                {
                    // The flag is parsed from its string form, so a value of True or true counts
                    // as set; anything else leaves it false.
                    bool.TryParse(areThereChangesToUploadValue.ToString(), out areThereChangesToUpload);
                }

                // is there an empty call to the server?
                if ((uploadBatchParams.UploadBatchNumber == 1) && (!areThereChangesToUpload))
                {
                    DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords", false);
                    KSStatsUtils.SetLastBatchFlagForGivenBatch(uploadStats, true);
                }

                // is standard uploading, just pass thru everything
                else
                {
                    // The body stays null if it is missing or is not a JObject.
                    JObject requestBodyJSON = null;
                    if (DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.RequestBody, out JToken requestBodyValue))
                        requestBodyJSON = requestBodyValue as JObject;

                    JArray changedRecords = null;

                    if (DictionaryUtility.TryGetValue(requestBodyJSON, KSConstants.Records, out JToken recordsValue))
                        changedRecords = recordsValue as JArray;

                    // batch up if there is more than one contained object
                    if (KSMetadataUtils.DoesHierarchyExistInSyncableObject(syncObject))
                    {
                        // forcing continuation of the task handler until the last pass.
                        if ((changedRecords.Count == 0) && (uploadBatchParams.HierarchyContext.PassCount == 0))
                        {
                            DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords", false);
                            // Forcing the flag to false here makes the send step below skip the
                            // network call.
                            DictionaryUtility.AddOrUpdateDictionary(uploadRequestParams, KSConstants.AreThereChangesToUpload, false);
                        }
                        // do we need to keep the task handler open for a multi-pass hierarchy pass?
                        else if ((changedRecords.Count < uploadBatchParams.UploadBatchSize) &&
                            (uploadBatchParams.HierarchyContext.PassCount == 0))
                        {
                            DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords", false);
                        }
                        else
                        {
                            DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords", true);
                        }
                    }

                    // not batching hierarchical objects
                    else
                    {
                        // Flat case: the records are trimmed to the batch size, and the trimmed
                        // array replaces the records in the body that is sent.
                        JArray uploadPayload = KSBatchingUtils.ChunkUploadPayloadToBatchSize(changedRecords, uploadBatchSize);
                        requestBodyJSON[KSConstants.Records] = uploadPayload;

                        // grab the last item in the payload as we want to capture if we read something with a higher rid;
                        // a later batch may find none (the rows up to the last replay sequence number
                        // belong to other objects or are deferred), and then nothing is sent
                        if (uploadPayload.Count == 0)
                            DictionaryUtility.AddOrUpdateDictionary(uploadRequestParams, KSConstants.AreThereChangesToUpload, false);
                        else if (DictionaryUtility.TryGetValue(uploadPayload[uploadPayload.Count - 1] as JObject,
                            "_metadata", out JToken metadataValue) &&
                            DictionaryUtility.TryGetValue(metadataValue as JObject, KSConstants.RowId, out JToken rowIdValue))
                        {
                            // The row id of the last record sent is kept, so the next batch can
                            // tell whether it has reached the end of the upload payload.
                            uploadBatchParams.LastRSNOfPreviousBatch = rowIdValue.Value<int>();
                        }

                        // Another batch is needed only if this one came back full and its last row
                        // id is not the payload's last one. With batch size 100, a full batch
                        // ending at row 340 against a payload ending at 500 continues; ending at
                        // 500, or a batch of 60 records, stops.
                        if ((uploadPayload.Count == uploadBatchSize) &&
                            (uploadBatchParams.LastRSNOfPreviousBatch != uploadBatchParams.LastRSNOfUploadPayload))
                        {
                            DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords", true);
                            KSStatsUtils.SetLastBatchFlagForGivenBatch(uploadStats, false);
                        }
                        else
                        {
                            DictionaryUtility.AddOrUpdateDictionary(outputContext, "hasMoreRecords", false);
                            KSStatsUtils.SetLastBatchFlagForGivenBatch(uploadStats, true);
                        }
                    }

                    // Published after the changes above so that the updated last row id and slot
                    // counts reach whatever runs the next batch.
                    DictionaryUtility.AddOrUpdateDictionary(outputContext, KSConstants.UploadBatchParams, uploadBatchParams);
                    uint numOfObjectsToBeProcessed = 0;

                    // The count is read from the body after any trimming, so the stats reflect
                    // what is actually sent.
                    if (DictionaryUtility.TryGetValue(requestBodyJSON, KSConstants.Records, out JToken recordsArrayValue))
                    {
                        if (recordsArrayValue is JArray recordsArray)
                        {
                            numOfObjectsToBeProcessed = (uint)recordsArray.Count;
                        }
                    }

                    PerformanceUtils.GetElapsedTimeSince(1);
                    KSStatsUtils.SetNumberOfRecordsForGivenStats(uploadStats, numOfObjectsToBeProcessed);
                    // Stores the final body, trimmed in the flat case, for the send step below.
                    uploadRequestParams[KSConstants.RequestBody] = requestBodyJSON;
                }
                // Elapsed time since startTicks, in milliseconds, as the log line shows.
                ulong creationTime = (PerformanceUtils.GetElapsedTime(startTicks));
                KSSyncLogger.Instance.LogTrace(creationTime + " ms");

                KSStatsUtils.SetRequestCreationTime(uploadStats, creationTime);
                // The batch number stored here is what decides, below, whether an empty batch ends
                // or errors the task.
                KSStatsUtils.SetBatchNumberForGivenBatch(uploadStats, (uint)uploadBatchParams.UploadBatchNumber);
                // The start event is posted even when there turns out to be nothing to send.
                KSSyncUtils.PostUploadStartEventNotification(syncObject, KSSyncSessionPhase.Upload, KSSyncSessionState.Started,
                    uploadStats);

                // The flag is read again here because the branches above may have forced it to
                // false after the object set it.
                if (DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.AreThereChangesToUpload, out bool areThereChangesToSend))
                    KSSyncLogger.Instance.LogInfo("areThereChangesToUpload " + areThereChangesToSend);

                if (areThereChangesToSend)
                {
                    // A missing header, body, query or url value is only logged; the post still
                    // goes ahead with whatever was found.
                    if (!DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.RequestHeaders, out Dictionary<string, string> requestHeaders))
                    {
                        KSSyncLogger.Instance.LogWarning("headers missing in upload request params for task " + ID);
                    }

                    object requestBodyParams = null;
                    string requestBody = string.Empty;
                    if (!DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.RequestBody, out requestBodyParams))
                    {
                        KSSyncLogger.Instance.LogWarning("request body missing in upload request params for task " + ID);
                    }
                    else
                    {
                        // Only a JToken body is serialized; any other body type is sent as an
                        // empty string.
                        if (requestBodyParams is JToken)
                        {
                            requestBody = requestBodyParams.ToString();
                        }
                    }

                    if (!DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.RequestQueryParams,
                        out Dictionary<string, string> queryParams))
                    {
                        KSSyncLogger.Instance.LogWarning("request query params missing in upload request params for task " + ID);
                    }

                    string url = string.Empty;
                    if (!DictionaryUtility.TryGetValue(uploadRequestParams, KSConstants.Url, out url))
                    {
                        KSSyncLogger.Instance.LogWarning("url missing in upload request params for task " + ID);
                    }
                    // The result arrives in OnNetworkResponseReceived, and the task state is set
                    // there rather than here.
                    UploadDataForObject(syncObject, requestHeaders, requestBody, queryParams, url);
                }
                else
                {
                    // Nothing to send: the same output keys a real response would fill are set to
                    // empty lists and default metadata, so the data-upload step that follows finds
                    // every key present.
                    DictionaryUtility.AddOrUpdateDictionary(outputContext, "DelegateTaskCommand",
                        KSDelegateTaskCommand.DataUpload);
                    DictionaryUtility.AddOrUpdateDictionary(outputContext, KSConstants.DataObjects,
                        new List<KSSDKObject>());
                    DictionaryUtility.AddOrUpdateDictionary(outputContext,
                        KSConstants.UploadBatchErrors, new List<Dictionary<string, object>>());
                    DictionaryUtility.AddOrUpdateDictionary(outputContext,
                        KSMetadataConstants.UploadResponseMetadata, new KSUploadResponseMetadata());
                    DictionaryUtility.AddOrUpdateDictionary(outputContext,
                        KSMetadataConstants.UploadFailedObjects, new List<KSSDKObject>());
                    DictionaryUtility.AddOrUpdateDictionary(outputContext, KSPublicConstants.UploadStats,
                        uploadStats);
                    // if the first time, we don't have to increment for failure
                    if (uploadStats.BatchNumber == 1)
                    {
                        // On the first batch an empty upload is a normal end.
                        State = TaskState.Ended;
                    }
                    else
                    {
                        // set the entire batch for failure.
                        PopulateOutputContextWithStatsForFailedBatch();
                        // On a later batch, this batch's stats are recorded as a failed batch and
                        // the task ends as Errored.
                        State = TaskState.Errored;
                    }
                }
                // Posted after the request is handed to the network helper, or after the empty
                // outputs are set.
                KSSyncUtils.PostUploadProgressEventNotification(syncObject, KSSyncSessionPhase.Upload, KSSyncSessionState.InProgress,
                        uploadStats);
            }
            catch (KSOfflineObjectsException kSOfflineObjectsException)
            {
                // Failures from the sync layer keep their own error; any other exception is
                // wrapped below as SyncUploadError with the original kept as the inner exception.
                KSSyncLogger.Instance.LogError("Error while uploading object " + syncObject.FullyQualifiedName);
                RaiseError(kSOfflineObjectsException);
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("Error while modifying request params " + exception.Message);
                RaiseError(new KSOfflineObjectsException(KSSyncErrorCodes.SyncUploadError,
                    "OfflineObjectsError", "Sync upload failed with an error: " + exception.Message, exception));
            }
        }

        private void UploadDataForObject(ISyncableObject syncableObject, Dictionary<string, string> headers, string data, Dictionary<string, string> queryParams, string url)
        {
            // Read by the callback to compute the network duration.
            uploadNetworkDurationStartTime = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogTrace("Started");

            // Carries the input context's Context value, if there is one, along with the post.
            Dictionary<string, object> cacheObject = new Dictionary<string, object>();
            if (DictionaryUtility.TryGetValue(InputContext, KSConstants.Context, out object context))
            {
                cacheObject.Add(KSConstants.Context, context);
            }

            // check if upload cache is enabled
            if (KSSetupManager.Instance.IsUploadCacheEnabledForSyncObject(syncObject))
            {
                // since upload cache is enabled, we need to generate requestHeader with unique requestCacheId
                string requestCacheId = KSCommonUtils.GenerateUniqueGUIDString();
                // The id is added to the same headers dictionary that is posted, so the live
                // request and the cached copy share it.
                DictionaryUtility.AddOrUpdateDictionary(headers, "X-Mivetia-RequestCacheId", requestCacheId);

                // we need to save the request params as well to post it later if the request timesout
                Dictionary<string, object> persistedHeader = new Dictionary<string, object>();

                DictionaryUtility.AddOrUpdateDictionary(persistedHeader, KSConstants.RequestQueryParams, queryParams);
                DictionaryUtility.AddOrUpdateDictionary(persistedHeader, KSConstants.RequestHeaders, headers);
                // The query params and headers are stored as one JSON string, next to the body and
                // cache id in the cache object.
                string persistedHeaderValue = JsonConvert.SerializeObject(persistedHeader, JsonFormatting.FormatSettings);

                // now save the upload cache
                KSUploadCacheManager.Instance.Persist(new KSUploadCacheObject(syncObject, data, requestCacheId, persistedHeaderValue));
            }

            // Passes this task as the callback, so OnNetworkResponseReceived finishes the batch.
            KSSyncNetworkUtils.Post(url, headers, queryParams, data, this, cacheObject);
        }

        /// <summary>
        /// Despite the name, the output context is not changed here; the batch stats are added to
        /// the KSStats object from InputContext, and nothing is recorded if that entry is missing
        /// or of another type.
        /// </summary>
        private void PopulateOutputContextWithStatsForFailedBatch()
        {
            // stats
            KSStatsUtils.SetBatchNumberForGivenBatch(uploadStats, (uint)uploadBatchParams.UploadBatchNumber);
            if (DictionaryUtility.TryGetValue(InputContext, KSPublicConstants.StatsKey, out object syncStats))
            {
                if (syncStats is KSStats kSStats)
                {
                    kSStats.SyncStats.AddUploadBatchStats(uploadStats);
                }
            }
        }

        /// <summary>
        /// Pulls the data objects, batch errors and response metadata from the parsed response. A
        /// missing key or a wrong type gives null rather than an error, and that null is still
        /// written to the output.
        /// </summary>
        private void SetOutputContextFromDictionary(Dictionary<string, object> responseDictionary, long uploadRequestParsingStartTime)
        {
            List<KSSDKObject> responseDataObjects = null;
            List<Dictionary<string, object>> uploadBatchErrors = null;
            KSUploadResponseMetadata uploadResponseMetadata = null;

            try
            {
                if (responseDictionary != null)
                {
                    if (DictionaryUtility.TryGetValue(responseDictionary, KSConstants.DataObjects, out object dataObjects))
                        responseDataObjects = dataObjects as List<KSSDKObject>;

                    if (DictionaryUtility.TryGetValue(responseDictionary, KSConstants.UploadBatchErrors, out object uploadbatchErrors))
                        uploadBatchErrors = uploadbatchErrors as List<Dictionary<string, object>>;

                    if (DictionaryUtility.TryGetValue(responseDictionary, KSMetadataConstants.MetadataObject, out object metadataObject))
                        uploadResponseMetadata = metadataObject as KSUploadResponseMetadata;
                }
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("Exception occured while parsing response dictionary for task " +
                    Name + " " + exception.ToString());
                // Extraction errors are rethrown as SyncUploadError, which the callback catches
                // and treats as a failed batch.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncUploadError, "OfflineObjectsError",
                    string.Format("{0}: {1}", "Sync upload failed with an error",
                    "Error while retreiving objects from parsed upload response " + exception.Message), exception);
            }
            finally
            {
                // Runs in finally, so the parsing time is recorded even when extraction fails.
                ulong elapsedTime = (PerformanceUtils.GetElapsedTime((ulong)uploadRequestParsingStartTime));
                KSSyncLogger.Instance.LogTrace("ParsingUploadResponse" + elapsedTime + " ms");

                KSStatsUtils.SetResponseParsingTimeForGivenBatch(uploadStats, elapsedTime);
            }

            DictionaryUtility.AddOrUpdateDictionary(outputContext, KSMetadataConstants.UploadResponseMetadata,
            uploadResponseMetadata);

            DictionaryUtility.AddOrUpdateDictionary(outputContext, KSConstants.DataObjects,
                               responseDataObjects);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, KSConstants.UploadBatchErrors,
                uploadBatchErrors);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "DelegateTaskCommand",
                KSDelegateTaskCommand.DataUpload);
            // Marks this batch as having carried changes for the data-upload step that follows.
            DictionaryUtility.AddOrUpdateDictionary(outputContext, KSConstants.AreThereChangesToUpload,
                true);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, KSPublicConstants.UploadStats,
                uploadStats);
        }

        /// <summary>
        /// Used on failure paths, where only the stats are published.
        /// </summary>
        private void SetOutputContextForUploadStats()
        {
            DictionaryUtility.AddOrUpdateDictionary(outputContext, KSPublicConstants.UploadStats,
                uploadStats);
        }

        void INetworkSyncCallback.OnNetworkResponseReceived(string response, SDKCommons.Exceptions.NetworkException networkException)
        {
            KSOfflineObjectsException ksSyncException = null;
            Dictionary<string, object> responseDictionary = null;
            // Read once up front because every failure branch below depends on it.
            bool uploadCacheEnabled = KSSetupManager.Instance.IsUploadCacheEnabledForSyncObject(syncObject);

            try
            {
                ulong upladNetworkTime = (PerformanceUtils.GetElapsedTime((ulong)uploadNetworkDurationStartTime));
                KSSyncLogger.Instance.LogTrace("upload network time " + upladNetworkTime + " ms");

                KSStatsUtils.SetNetworkDurationTime(uploadStats, upladNetworkTime);
                // An integrity failure is raised at once, with no stats output and no upload-cache
                // handling.
                if (networkException != null && networkException.ErrorCode == KSSyncErrorCodes.NWMessageIntegrityFailure)
                {
                    RaiseError(networkException);
                    return;
                }
                long uploadRequestParsingStartTime = DateTime.Now.Ticks;

                // A response is parsed only if it is valid and not blank; otherwise no data
                // outputs are set and the outcome rests on networkException alone.
                if (KSCommonUtils.IsValidResponseReceived(networkException) && !string.IsNullOrWhiteSpace(response))
                {
                    responseDictionary = KSRequestResponseUtils.GetResponseDictionaryFromResponse(syncObject, response);

                    // This should set data objects as well as delegate task with delete command
                    SetOutputContextFromDictionary(responseDictionary, uploadRequestParsingStartTime);
                }
            }
            catch (KSOfflineObjectsException exception)
            {
                // Only sync-layer exceptions are caught here; any other exception type leaves this
                // method.
                ksSyncException = exception;
            }

            // no error. success!
            if (networkException == null && ksSyncException == null)
            {
                // Success leaves the upload cache untouched in this method.
                State = TaskState.Ended;
            }
            else
            {
                // could be a response from the server.
                SetOutputContextForUploadStats();
                PopulateOutputContextWithStatsForFailedBatch();

                object batchErrors = null;
                // Batch errors can only be found when the response was parsed; otherwise
                // batchErrors stays null.
                if (responseDictionary != null && !DictionaryUtility.TryGetValue(responseDictionary, KSConstants.UploadBatchErrors, out batchErrors))
                {
                    KSSyncLogger.Instance.LogInfo("responseDictionary doesn't contain uploadBatchErrors");
                }

                // when batch errors come with an exception, or there was no network error, the upload cache is cleared.
                if ((batchErrors != null && ksSyncException != null) || networkException == null)
                {
                    try
                    {
                        // if upload cache manager is enabled, we have to delete upload cache
                        if (uploadCacheEnabled)
                        {
                            KSUploadCacheManager.Instance.Remove(syncObject.FullyQualifiedName);
                        }
                    }
                    catch (KSOfflineObjectsException exception)
                    {
                        KSSyncLogger.Instance.LogError("Upload failed as there was an error while clearing upload cache: " + exception.ToString());
                        // A failure to clear the cache replaces the original error.
                        RaiseError(exception);
                        return;
                    }
                    RaiseError(ksSyncException);
                    return;
                }

                // in other remote errors, we have to clear the upload cache
                if (uploadCacheEnabled && networkException.ErrorCode != KSNetworkErrorCodes.NetworkConnectionTimeout
                    && networkException.ErrorCode != KSNetworkErrorCodes.NetworkSocketTimeout)
                {
                    try
                    {
                        KSUploadCacheManager.Instance.Remove(syncObject.FullyQualifiedName);
                    }
                    catch (KSOfflineObjectsException exception)
                    {
                        KSSyncLogger.Instance.LogError("Upload failed as there was an error while clearing upload cache: " + exception.ToString());
                        RaiseError(exception);
                        return;
                    }
                }

                // Any network error that reaches here is raised to end the batch, whether or not
                // the cache was cleared.
                RaiseError(networkException);
            }
        }
    }
}
