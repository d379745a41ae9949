/*
 * Sends the download request for one syncable object and turns the server's reply into output for
 * later tasks. Execute reads the object from the input context, starts a fresh stats batch, asks
 * the object to build the request and posts it through KSSyncNetworkUtils with this task as the
 * callback. OnNetworkResponseReceived then records the network time and has the object parse the
 * response. It writes the parsed records, errors, metadata, stats and batch number into the output
 * context, then either ends the task or raises an error. The stats batch and the start-time field
 * are shared between the send and the callback, so the callback relies on Execute having run
 * first.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Stats;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;

namespace OfflineObjects.Subtasks.SyncDownloadSubTask
{
    internal class KSDeltaChangesDownloaderTask : KSTask, INetworkSyncCallback
    {
        /*
         * This Task will make download request for the particular ISyncableObject to the server.
         */

        private KSSyncBatch downloadStats = null;

        /// <summary>
        /// Tick count taken just before the request is posted; the callback measures network
        /// duration from it, so it must be set before any response arrives.
        /// </summary>
        private long downloadNetworkDurationStartTime = 0;

        public KSDeltaChangesDownloaderTask() : base("DeltaChangesDownloaderTask") { }

        public override void ValidateInput()
        {
            // Only checks that "SyncObject" holds an ISyncableObject; a null value and a value of
            // another type both fail the same way.
            if (!(DictionaryUtility.GetValueForKey(InputContext, "SyncObject") is ISyncableObject))
            {

                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidValueOfParameters,
                    "OfflineObjectsError",
                    string.Format("{0}: {1}", "Invalid value for parameters while setting up tasks", "Sync Task Domain"),
                    new InvalidTaskInputException(Name, ID, null));
            }
        }

        public override void Execute()
        {
            // Both exception kinds are logged and reported through RaiseError rather than thrown
            // on, so a failure while building or posting the request ends on the task's error
            // path.
            try
            {
                ISyncableObject syncObject = DictionaryUtility.GetValueForKey(InputContext,
                                         "SyncObject") as ISyncableObject;
                downloadStats = new KSSyncBatch();
                GetDataForObject(syncObject);
            }
            catch (KSOfflineObjectsException ex)
            {
                KSSyncLogger.Instance.LogError(" execute Error in executing DeltaChangesDownloader task.");
                RaiseError(ex);
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError(" execute Error in executing DeltaChangesDownloader task. " + e.ToString());
                RaiseError(e);
            }
        }

        private void GetDataForObject(ISyncableObject syncObject)
        {
            try
            {
                // The batch number is converted with Convert.ToInt32 and stored unsigned in the
                // stats; the same input value is copied to the output context after parsing.
                int downloadBatchNumber = Convert.ToInt32(DictionaryUtility.GetValueForKey(InputContext, "downloadBatchNumber"));
                KSStatsUtils.SetBatchNumberForGivenBatch(downloadStats, (uint)downloadBatchNumber);
                KSSyncUtils.PostDownloadStartEventNotification(syncObject, KSSyncSessionPhase.Download, KSSyncSessionState.Started, downloadStats);
                // This timing covers only the object's own CreateDownloadRequest call.
                long requestCreationStartTimeInTicks = DateTime.Now.Ticks;
                KSSyncLogger.Instance.LogInfo("CreateDownloadRequest Started");
                // The object returns a dictionary from which url, requestBody, queryParams and
                // requestHeader are read by key and cast with as, so a missing or wrongly typed
                // entry reaches the post as null.
                var requestItems = syncObject.CreateDownloadRequest(InputContext);
                ulong requestCreationDurationInMilliSeconds = PerformanceUtils.GetElapsedTime((ulong)requestCreationStartTimeInTicks);
                KSSyncLogger.Instance.LogTrace("CreateDownloadRequest : " + requestCreationDurationInMilliSeconds + " ms");
                KSStatsUtils.SetRequestCreationTime(downloadStats, requestCreationDurationInMilliSeconds);
                GetDataForObjectWithDeltaContext(DictionaryUtility.GetValueForKey(requestItems, "url") as string,
                                                DictionaryUtility.GetValueForKey(requestItems, "requestBody") as string,
                                                DictionaryUtility.GetValueForKey(requestItems, "queryParams") as Dictionary<string, string>,
                                                DictionaryUtility.GetValueForKey(requestItems, "requestHeader") as Dictionary<string, string>,
                                                syncObject);
            }
            catch (KSOfflineObjectsException exception)
            {
                KSSyncLogger.Instance.LogError(" Error while building download request " + syncObject.FullyQualifiedName);
                // An offline-objects error keeps its own code when rethrown; any other exception
                // is wrapped below as SyncGenericError with the original as the inner exception.
                throw exception;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError(" Error while building download request :" + syncObject.FullyQualifiedName);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError",
                                string.Format("{0}: {1}", "An error has occurred in the sync layer", "Error while building download request :" + syncObject.FullyQualifiedName), e);
            }
            // Reached only when building and posting the request did not throw.
            KSSyncLogger.Instance.LogInfo(" Delta Downloader task executing for object " + syncObject.FullyQualifiedName);
        }

        private void GetDataForObjectWithDeltaContext(string url, string bodyString, Dictionary<String, String> queryParams, Dictionary<string, string> requestHeaders, ISyncableObject syncObject)
        {
            KSSyncUtils.PostDownloadProgressEventNotification(syncObject, KSSyncSessionPhase.Download, KSSyncSessionState.InProgress, downloadStats);
            downloadNetworkDurationStartTime = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogInfo("DownloadNetworkTime Started");
            Dictionary<String, Object> propertyTable = new Dictionary<string, object>();
            // Passing this registers the task as the INetworkSyncCallback; the task state is left
            // unchanged here and is set only from the callback.
            KSSyncNetworkUtils.Post(url, requestHeaders, queryParams, bodyString, this, propertyTable);
        }


        /// <summary>
        /// Network time is recorded first, so it is kept even for failed requests. A
        /// message-integrity failure is raised at once and skips parsing. Otherwise the body is
        /// parsed only when the response counts as valid and is not blank. For example, a null
        /// networkException with a blank response skips parsing and still ends the task normally,
        /// with nothing written to the output context.
        /// </summary>
        public void OnNetworkResponseReceived(string response, NetworkException networkException)
        {
            KSOfflineObjectsException offlineObjectsException = null;
            try
            {
                ulong downloadNetworkDurationInMilliSeconds = PerformanceUtils.GetElapsedTime((ulong)downloadNetworkDurationStartTime);
                KSSyncLogger.Instance.LogTrace("DownloadNetworkTime : " + downloadNetworkDurationInMilliSeconds + " ms");
                KSStatsUtils.SetNetworkDurationTime(downloadStats, downloadNetworkDurationInMilliSeconds);
                // By using long polling, we have handled response waiting time.
                if (null != networkException && networkException.ErrorCode == KSSyncErrorCodes.NWMessageIntegrityFailure)
                {
                    RaiseError(networkException);
                    return;
                }

                if (KSCommonUtils.IsValidResponseReceived(networkException)
                    && !string.IsNullOrWhiteSpace(response))
                {
                    var syncableObject = DictionaryUtility.GetValueForKey(InputContext, "SyncObject") as ISyncableObject;
                    SetOutputContextFromJSONString(response, syncableObject);
                }
            }
            catch (KSOfflineObjectsException ex)
            {
                offlineObjectsException = ex;
            }

            // Success needs neither a network error nor a parse error.
            if (null == networkException && null == offlineObjectsException)
            {
                State = TaskState.Ended;
                return;
            }

            // A network error takes precedence: when both a network error and a parse error exist,
            // only the network error is raised.
            if (null == networkException)
            {
                RaiseError(offlineObjectsException);
                return;
            }
            RaiseError(networkException);
        }

        private void SetOutputContextFromJSONString(string response, ISyncableObject syncableObject)
        {
            // Parsing time covers ParseDownloadResponse and the three lookups, not the output
            // writes below.
            long responseParsingExecutionStartTimeInTicks = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogInfo("ParsingDownloadResponse Started");
            // Parse the response.... and dump in output context
            var syncObjectResponseBody = syncableObject.ParseDownloadResponse(response, downloadStats);
            // "dataObjects" is read directly by key, unlike the two entries below, which go
            // through GetValueForKey.
            var sdkObjectsList = syncObjectResponseBody["dataObjects"] as List<KSSDKObject>;
            KSDownloadResponseMetadata downloadResponseMetaDataObject = DictionaryUtility.GetValueForKey(syncObjectResponseBody, "metadataObject")
                as KSDownloadResponseMetadata;
            var downloadBatchErrors = DictionaryUtility.GetValueForKey(syncObjectResponseBody, "downloadBatchErrors")
                as List<Dictionary<string, object>>;
            ulong responseParsingDurationInMilliSeconds = PerformanceUtils.GetElapsedTime((ulong)responseParsingExecutionStartTimeInTicks);
            KSSyncLogger.Instance.LogInfo("ParsingDownloadResponse : " + responseParsingDurationInMilliSeconds + " ms");

            KSStatsUtils.SetResponseParsingTimeForGivenBatch(downloadStats, responseParsingDurationInMilliSeconds);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "dataObjects", sdkObjectsList);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadBatchErrors", downloadBatchErrors);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadResponseMetadata", downloadResponseMetaDataObject);
            // Marks this output as the result of a data download.
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "DelegateTaskCommand", KSDelegateTaskCommand.DataDownload);
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadStats", downloadStats);
            // "bc" carries the sync context derived from the response metadata.
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "bc", KSRequestResponseUtils.GetSyncContext(downloadResponseMetaDataObject));
            // The batch number is passed on from input to output so that the following task
            // receives it.
            DictionaryUtility.AddOrUpdateDictionary(outputContext, "downloadBatchNumber", Convert.ToInt32(DictionaryUtility.GetValueForKey(InputContext, "downloadBatchNumber")));
        }
    }
}
