/*
 * Runs an application sync: one sync over every object service named in the last setup, reported
 * to the caller as a single combined result. StartSync checks setup and options and marks the
 * engine as being in an application sync. ApplicationSyncInit then resets the shared per-run
 * state, builds one KSSDKObjectServiceSync per service and starts them either all at once or one
 * after another. Each per-service result is stored in the success or error map under its service
 * name, and ValidateSuccessAndFailureCountToInvokeCallback fires the completion handler once the
 * two maps together hold as many entries as there are expected services. The completion handler
 * ends the engine's application-sync state and turns the combined result into the caller's success
 * or failure callback.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using OfflineObjects.Utils;
using OfflineObjects.Setup;
using OfflineObjects.Logger;
using OfflineObjects.Exceptions;
using OfflineObjects.Constants;
using SDKCommons.CommonUtility;
using OfflineObjects.SyncMFInterface;
using OfflineObjects.Interfaces.Handlers;

namespace OfflineObjects.Engine
{
    /// <summary>
    /// A single shared instance holds the state of one run at a time; every field below except the
    /// engine reference is cleared or reassigned by ApplicationSyncInit at the start of each run.
    /// </summary>
    internal class KSApplicationSyncHelper
    {
        /// <summary>
        /// Per-service failures keyed by object service name, holding both instance-creation
        /// exceptions and sync error responses. Its count alone decides whether the run is reported
        /// as success or failure.
        /// </summary>
        private ConcurrentDictionary<string, object> syncErrorResponse;
        /// <summary>
        /// Per-service success responses keyed by object service name; its count plus the error
        /// count is compared with objectServiceNamesList to detect the end of the run.
        /// </summary>
        private ConcurrentDictionary<string, object> syncSuccessResponse;
        private static readonly string TAG = typeof(KSApplicationSyncHelper).Name;
        private static KSSyncEngine syncEngineInstance = KSSyncEngine.Instance;
        /// <summary>
        /// Names expected to finish in this run; its Count is the total that completion waits for,
        /// so a service that neither succeeds nor fails keeps the completion handler from firing.
        /// </summary>
        private List<string> objectServiceNamesList;
        /// <summary>
        /// Shared by every per-service sync started in the run.
        /// </summary>
        private KSSyncProgressCallback lordevelSyncProgressCallback;
        /// <summary>
        /// Built for each run by GetKSCompletionCallbackForApplicationStartSync around the caller's
        /// callback.
        /// </summary>
        private KSCompletionCallback lordevelSyncCompletionHandler;
        /// <summary>
        /// Options per object service name, taken from the objectServicesOptions entry; null when
        /// that entry is missing or is not a Dictionary&lt;string, object&gt;.
        /// </summary>
        private Dictionary<string, object> objectServiceOptions;
        /// <summary>
        /// Holds only services whose instance creation succeeded; a service missing here has
        /// already been counted in syncErrorResponse.
        /// </summary>
        private Dictionary<string, KSSDKObjectServiceSync> sdkObjectServiceInstancesMap;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the instance once, even if several threads ask
        /// for it at the same time.
        /// </summary>
        private static readonly Lazy<KSApplicationSyncHelper> lazy = new Lazy<KSApplicationSyncHelper>(() => new KSApplicationSyncHelper());

        internal static KSApplicationSyncHelper Instance
        {
            get => lazy.Value;
        }

        private KSApplicationSyncHelper()
        {
            this.objectServiceNamesList = null;
            this.lordevelSyncProgressCallback = null;
            this.lordevelSyncCompletionHandler = null;
            this.objectServiceOptions = new Dictionary<string, object>();
            this.sdkObjectServiceInstancesMap = new Dictionary<string, KSSDKObjectServiceSync>();
            this.syncErrorResponse = new ConcurrentDictionary<string, object>();
            this.syncSuccessResponse = new ConcurrentDictionary<string, object>();
            syncEngineInstance = KSSyncEngine.Instance;
        }

        /// <summary>
        /// Method to start Application Sync
        /// </summary>
        /// <param name="options"></param>
        /// <param name="syncCallback"></param>
        /// <param name="kSSyncProgressCallback"></param>
        public void StartSync(Dictionary<string, object> options, KSSyncCallback syncCallback, KSSyncProgressCallback kSSyncProgressCallback)
        {
            try
            {
                // Its return value is not used; any KSOfflineObjectsException raised here, in
                // option validation or in the engine flag check ends in the catch below.
                KSCommonUtils.IsSetUpSuccessful();

                // A null options map becomes empty so that validation and the later TryGetValue
                // lookups need no null check.
                options = (options == null) ? new Dictionary<string, object>() : options;
                // The expected service names are those of the last setup, from which the
                // instances are built too. They are used both to validate the options and as the
                // total that ValidateSuccessAndFailureCountToInvokeCallback waits for.
                List<string> applicationSyncObjectServiceNames = new List<string>(KSSetupManager.Instance.ObjectServiceListContext.Keys);
                KSOptionsHelper.AreApplicationSyncOptionsValid(options, applicationSyncObjectServiceNames);  // Validate Input Options
                KSSyncLogger.Instance.LogTrace("Application sync options are valid");
                // Runs only after validation has passed, so invalid options are reported without
                // touching the engine flag.
                syncEngineInstance.CheckAndSetFlagForApplicationSync();
                ApplicationSyncInit(options, applicationSyncObjectServiceNames, syncCallback, kSSyncProgressCallback);
            }
            catch (KSOfflineObjectsException exception) // Suppress exception as it has no much significance, exception is sent as error response to callback
            {
                KSSyncLogger.Instance.LogError(exception.Message);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, exception, TAG, "Callbacks are not provided.Application sync failed " + exception.Message);
            }
        }

        /// <summary>
        /// Method to initiate Application sync
        /// </summary>
        /// <param name="options"></param>
        /// <param name="objectServiceNamesList"></param>
        /// <param name="syncCallback"></param>
        /// <param name="syncProgressCallback"></param>
        public void ApplicationSyncInit(Dictionary<string, object> options, List<string> objectServiceNamesList, KSSyncCallback syncCallback, KSSyncProgressCallback syncProgressCallback)
        {
            // Clears the results of any previous run before new state is set, so stale entries
            // cannot count toward this run's total.
            clear();
            // Initialize Helper Instance Variables
            try
            {
                this.lordevelSyncProgressCallback = syncProgressCallback;
                this.lordevelSyncCompletionHandler = GetKSCompletionCallbackForApplicationStartSync(syncCallback);
                this.objectServiceNamesList = objectServiceNamesList;
                // A missing key, or a value of another type, leaves objectServiceOptions null
                // after the as cast.
                _ = options.TryGetValue("objectServicesOptions", out object OS_options);
                this.objectServiceOptions = OS_options as Dictionary<string, object>; // Get objectSvc options if present

                // Get all valid sdkObjectServiceInstances
                PopulateObjectServiceInstances();

                // Must come after PopulateObjectServiceInstances, since both start methods read
                // the instance map and that call throws when the map is empty. Only the exact
                // string "parallel" selects parallel mode; any other value, a non-string value or
                // no syncMode entry gives sequential mode.
                _ = options.TryGetValue("syncMode", out object syncMode);
                if ((syncMode as string) == "parallel")
                {
                    KSSyncLogger.Instance.LogDebug("Starting application sync in parallel");
                    // Start Sync of all sdk object service instances in parallel
                    StartObjectServicesSyncInParallel();
                }
                else
                {
                    KSSyncLogger.Instance.LogDebug("Starting application sync in sequence");
                    // Start Sync of all mobile object service instances in series
                    StartObjectServiceSyncInSequence();
                }
            }
            catch (KSOfflineObjectsException exception) // Suppress exception as it has no much significance, exception is sent as error response to callback
            {
                // Ends the engine's application-sync state on this path, as the completion handler
                // does on the normal path. This is reached, for example, when no service instance
                // could be created.
                syncEngineInstance.ApplicationSyncCompleted();
                KSSyncLogger.Instance.LogError(exception.Message);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, exception, TAG, "Callbacks are not provided.Application sync failed " + exception.Message);
            }
        }

        /// <summary>
        /// Method to clearInstanceVariables to private instance variables
        /// </summary>
        private void clear()
        {
            // The progress and completion callbacks are not reset here because ApplicationSyncInit
            // overwrites them right after.
            objectServiceOptions = null; // Ref Clear
            objectServiceNamesList = null; // Ref Clear
            syncErrorResponse.Clear();
            syncSuccessResponse.Clear();
            sdkObjectServiceInstancesMap.Clear();
            KSSyncLogger.Instance.LogTrace("Cleared all private instance variables.");
        }

        /// <summary>
        /// Method to return KSCompletionCallback for Application Sync
        /// </summary>
        /// <param name="syncCallback"></param>
        /// <returns></returns>
        private KSCompletionCallback GetKSCompletionCallbackForApplicationStartSync(KSSyncCallback syncCallback)
        {
            // The handler ignores whether an exception was passed and decides success only from
            // syncErrorResponse, which ValidateSuccessAndFailureCountToInvokeCallback reads to
            // decide whether to build that exception.
            KSCompletionCallback callback = new KSCompletionCallback();
            callback.Completion += (object response, KSOfflineObjectsException offlineObjectsException) =>
            {
                // Called before either user callback, so the engine has already left
                // application-sync state when the caller's code runs.
                syncEngineInstance.ApplicationSyncCompleted();
                if (syncErrorResponse.Count == 0) //Success response
                {
                    string message = "Application sync success.Calling success callback";
                    KSSyncLogger.Instance.LogDebug(message);
                    Dictionary<string, object> successResponse = response as Dictionary<string, object>;
                    // The response is the fresh dictionary built in
                    // ValidateSuccessAndFailureCountToInvokeCallback, which holds at most the
                    // successResponse and failureResponse keys, so adding status cannot clash. For
                    // example, two services that both succeed give {successResponse: {A: ..., B:
                    // ...}, status: 0}.
                    successResponse.Add("status", 0);
                    KSSyncMFUtils.InvokeSuccessCallback(syncCallback, successResponse, TAG, message);
                }
                else
                {
                    string message = "Application sync failed.Invoking failure callback";
                    KSSyncLogger.Instance.LogError(message);
                    // The combined successResponse/failureResponse dictionary reaches the caller
                    // as the exception's UserInfo.
                    offlineObjectsException.UserInfo = response;
                    KSSyncMFUtils.InvokeFailureCallback(syncCallback, offlineObjectsException, TAG, message);
                }
            };
            return callback;
        }

        /// <summary>
        /// Method to populate all object Service instances from the setup file
        /// </summary>
        
        private void PopulateObjectServiceInstances() 
        {
            // Iterates the setup's services directly; StartSync builds objectServiceNamesList from
            // the same keys, so both agree on the set of services.
            foreach (string objectServiceName in KSSetupManager.Instance.ObjectServiceListContext.Keys)
            {
                try
                {
                    KSSDKObjectServiceSync sdkObjectServiceSync = new KSSDKObjectServiceSync(objectServiceName);
                    KSSyncLogger.Instance.LogDebug("SDK object service instance successfully created for object service : " + objectServiceName);
                    sdkObjectServiceInstancesMap.Add(objectServiceName, sdkObjectServiceSync);
                }
                catch (KSOfflineObjectsException exception)
                {
                    KSSyncLogger.Instance.LogError("SDK Object service instance creation failed " + exception.Message);
                    // A failed creation is recorded as an error right away, so it still counts
                    // toward the run total even though no sync is started for it.
                    syncErrorResponse.AddOrUpdate(objectServiceName, exception, (key, oldValue) => exception);
                }
            }

            // For example, with three services and one creation failure, two instances sync and
            // the run completes once both report, since 2 + 1 equals 3. Only when every creation
            // fails is the run aborted, with the per-service errors as UserInfo for the catch in
            // ApplicationSyncInit.
            if (sdkObjectServiceInstancesMap.Count == 0)
            {
                string msg = "Application sync failed.SDKObjectService instance creation failed for all object services";
                KSSyncLogger.Instance.LogError(msg);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", msg) { UserInfo = syncErrorResponse };
            }
        }

        /// <summary>
        /// Method to start Sync in parallel for all objectServices
        /// </summary>
        private void StartObjectServicesSyncInParallel()
        {
            KSSyncLogger.Instance.LogDebug("StartObjectServiceSyncInParallel called");
            // One callback object serves all services, so each response has to name its service: a
            // success through an objectServiceName entry in its dictionary, a failure through the
            // same entry in the exception's UserInfo dictionary.
            KSSyncCallback sequenceSyncCallback = new KSSyncCallback();

            sequenceSyncCallback.Success += (object syncResponse) => { //success
                _ = (syncResponse as Dictionary<string, object>).TryGetValue("objectServiceName", out object objectServiceName);
                KSSyncLogger.Instance.LogDebug("Sync successful for object service : " + objectServiceName);
                DictionaryUtility.AddOrUpdateDictionary<string, object>(syncSuccessResponse, objectServiceName as string, syncResponse);
                // Every result re-checks the totals; the completion handler is invoked only when
                // the success count plus the error count reaches the expected total.
                ValidateSuccessAndFailureCountToInvokeCallback();
            };

            sequenceSyncCallback.Failure += (object errorResponse) => {  // Failure
                _ = ((errorResponse as KSOfflineObjectsException).UserInfo as Dictionary<string, object>).TryGetValue("objectServiceName", out object objectServiceName);
                KSSyncLogger.Instance.LogDebug("Sync failed for object service " + objectServiceName);
                DictionaryUtility.AddOrUpdateDictionary<string, object>(syncErrorResponse, objectServiceName as string, errorResponse);
                ValidateSuccessAndFailureCountToInvokeCallback();

            };
            foreach (string objectServiceName in objectServiceNamesList)
            {
                // Services whose instance creation failed are skipped because their entry is
                // already in syncErrorResponse.
                if (!sdkObjectServiceInstancesMap.ContainsKey(objectServiceName))
                {
                    continue;
                }
                KSSyncLogger.Instance.LogDebug("Starting sync for object service : " + objectServiceName);
                ObjectServiceStartSync(objectServiceName, sequenceSyncCallback);
            }
        }

        /// <summary>
        /// Method to start Sync in sequence for all objectSvc in input list
        /// </summary>
        private void StartObjectServiceSyncInSequence()
        {
            KSSyncLogger.Instance.LogTrace("StartObjectServiceSyncInSequence called");
            // Both handlers below capture this enumerator and advance it, which chains the
            // services so each starts only after the previous one has reported. The order follows
            // the instance map's key order.
            IEnumerator objectServiceInstanceMapIterator = sdkObjectServiceInstancesMap.Keys.GetEnumerator();
            bool hasNext = objectServiceInstanceMapIterator.MoveNext();

            KSSyncCallback syncCallbackForSequence = new KSSyncCallback();

            syncCallbackForSequence.Success += (object syncResponse) => { //success
                _ = (syncResponse as Dictionary<string, object>).TryGetValue("objectServiceName", out object objectServiceName);
                string objSvcName = objectServiceName as string;
                KSSyncLogger.Instance.LogDebug("Sync successful for object service : " + objSvcName);

                DictionaryUtility.AddOrUpdateDictionary<string, object>(syncSuccessResponse, objSvcName, syncResponse);
                // Moving past the last key makes hasNext false, and only then are the totals
                // checked, after the final service has reported.
                hasNext = objectServiceInstanceMapIterator.MoveNext();
                if (hasNext)
                {
                    objSvcName = objectServiceInstanceMapIterator.Current.ToString();
                    KSSyncLogger.Instance.LogDebug("Starting sync for object service : " + objSvcName);
                    ObjectServiceStartSync(objSvcName, syncCallbackForSequence);
                }
                else
                {
                    ValidateSuccessAndFailureCountToInvokeCallback();
                }
            };

            // A failure does not stop the chain; the next service is started just as it would be
            // after a success.
            syncCallbackForSequence.Failure += (object errorResponse) => { //failure
                KSOfflineObjectsException ksOfflineObjectsException = errorResponse as KSOfflineObjectsException;
                string objSvcName = "";
                _ = ((ksOfflineObjectsException).UserInfo as Dictionary<string, object>).TryGetValue("objectServiceName", out object objectServiceName);
                objSvcName = objectServiceName as string;
                KSSyncLogger.Instance.LogDebug("Sync failed for object service " + objSvcName);

                DictionaryUtility.AddOrUpdateDictionary<string, object>(syncErrorResponse, objSvcName, errorResponse);
                hasNext = objectServiceInstanceMapIterator.MoveNext();
                if (hasNext)
                {
                    objSvcName = objectServiceInstanceMapIterator.Current.ToString();
                    KSSyncLogger.Instance.LogDebug("Starting sync for object service : " + objSvcName);
                    ObjectServiceStartSync(objSvcName, syncCallbackForSequence);
                }
                else
                {
                    ValidateSuccessAndFailureCountToInvokeCallback();
                }
            };
            // PopulateObjectServiceInstances throws on an empty map, so when reached through
            // ApplicationSyncInit this branch is always taken. With no first key nothing would
            // start and the completion handler would never run.
            if (hasNext) // Only if at least one object service instance exists
            {
                string objectServiceName = objectServiceInstanceMapIterator.Current.ToString();
                KSSyncLogger.Instance.LogDebug("Starting sync for object service :" + objectServiceName);
                // Start sync for this object service with this callback
                ObjectServiceStartSync(objectServiceName, syncCallbackForSequence);
            }
        }

        /// <summary>
        /// Method to update final success and error response after all objectServices completes Sync
        /// </summary>
        private void ValidateSuccessAndFailureCountToInvokeCallback()
        {
            // The count check and the completion call run under a lock on the helper instance, one
            // caller at a time.
            lock (this)
            {
                // Iterate over internal list after objectSvc sync and validate before invoking callback
                int errorListCount = syncErrorResponse.Count;
                
                // Compute Final Response and invoke callback
                if ((syncSuccessResponse.Count + errorListCount) == objectServiceNamesList.Count) // Check if all objectSvc are complete/exit and invoke Callback with final response
                {
                    Dictionary<string, object> objSvcResponseList = new Dictionary<string, object>();
                    SetObjectServiceResponse(objSvcResponseList); // Get all response and errors if present from success and error list and populate it in callback object    
                    KSOfflineObjectsException exception = null;
                    if(errorListCount == 0)
                    {
                        KSSyncLogger.Instance.LogError("Completed application sync for " + string.Join(", ", sdkObjectServiceInstancesMap.Keys) + ", invoking completion handler");
                    }
                    else
                    {
                        string Message = "Application sync failed due to one or more object services [" + string.Join(", ", sdkObjectServiceInstancesMap.Keys) + "]. Invoking Application sync completion handler";
                        KSSyncLogger.Instance.LogError(Message);
                        // The exception carries only the summary message; the per-service errors
                        // reach the caller through the response dictionary, which the completion
                        // handler sets as its UserInfo.
                        exception = new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", Message); //Prepare error codes
                    }
                    // Runs inside the lock, so the caller's callbacks execute while the lock is
                    // held.
                    lordevelSyncCompletionHandler.OnCompletion(objSvcResponseList, exception);
                }
            }
        }

        /// <summary>
        /// Method to start sync for object service
        /// </summary>
        /// <param name="objSvcName"></param>
        /// <param name="syncCallback"></param>
        private void ObjectServiceStartSync(string objSvcName, KSSyncCallback syncCallback)
        {
            // The name comes from the instance map or is checked against it before this call, in
            // both start methods, so the lookup finds an instance.
            _ = sdkObjectServiceInstancesMap.TryGetValue(objSvcName, out KSSDKObjectServiceSync sdkObjectServiceInstance);
            // Per-service options are looked up by name, and the as cast below passes null when
            // the value found is not a Dictionary<string, object>.
            _ = DictionaryUtility.TryGetValue<string, object>(objectServiceOptions, objSvcName, out object objectServiceOption);
            sdkObjectServiceInstance.StartSync(objectServiceOption as Dictionary<string, object>, syncCallback, lordevelSyncProgressCallback);
        }

        /// <summary>
        /// Method to get all response and errors if present from success and error list and populate it in callback object
        /// </summary>
        /// <param name="objSvcResponse"></param>
        private void SetObjectServiceResponse(Dictionary<string, object> objSvcResponse)
        {
            if (syncSuccessResponse.Count > 0)
            {
                // The contents are copied into a plain dictionary so the caller's result is not
                // emptied when clear runs for the next sync.
                Dictionary<string, object> successResponses = new Dictionary<string, object>(syncSuccessResponse);
                DictionaryUtility.AddOrUpdateDictionary<string, object>(objSvcResponse, "successResponse", successResponses);
            }

            // Each key is added only when its map has entries, so a fully successful run has no
            // failureResponse key and a fully failed one has no successResponse key.
            if (syncErrorResponse.Count > 0)
            {
                Dictionary<string, object> failureResponse = new Dictionary<string, object>(syncErrorResponse);
                DictionaryUtility.AddOrUpdateDictionary<string, object>(objSvcResponse, "failureResponse", failureResponse);
            }
        }       
    }
}
