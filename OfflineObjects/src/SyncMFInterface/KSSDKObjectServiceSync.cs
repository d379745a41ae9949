/*
 * Wraps one named KSSDKObjectService, resolved in the constructor, and reports its results and
 * exceptions through a KSSyncCallback. StartSync hands the service a KSCompletionCallback whose
 * Completion handler picks success or failure, reshapes the result dictionary (sync stats, service
 * name, sync errors) and then calls the caller's callback. CancelSync, Rollback and ClearData call
 * the service directly and report the outcome at once, logging a missing-callback message when no
 * callback is given. Every method after the constructor reads the wrapped service field, so
 * construction must succeed first.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Logger;
using OfflineObjects.Stats;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;

namespace OfflineObjects.SyncMFInterface
{
    public class KSSDKObjectServiceSync
    {
        /// <summary>
        /// Assigned only in the constructor; every other method reads it without a null check.
        /// </summary>
        private KSSDKObjectService syncObjectService;

        //C# public ctor
        public KSSDKObjectServiceSync(string name)
        {
            KSSyncLogger.Instance.LogTrace("SDKObjectService constructor called");
            // Whitespace-only names are rejected along with null and empty ones, so a name of "  "
            // throws before any service lookup is attempted.
            if (string.IsNullOrWhiteSpace(name))
            {
                KSSyncLogger.Instance.LogError("Cannot create Offline Object Service with name as null or empty string");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataSdkObjectServiceSyncNameNilOrEmpty, "OfflineObjectsError", "Cannot create Offline Object Service with name as null or empty string");
            }

            try
            {
                syncObjectService = KSSDKObjectService.GetInstanceByName(name);
                KSSyncLogger.Instance.LogDebug("Object Service Created : " + name);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("SDKObjectService creation failed " + e.ToString());
                throw e;
            }
            KSSyncLogger.Instance.LogDebug("SDKObjectService constructor exit");
        }

        /// <summary>
        /// Builds a new KSSDKObjectSync on each call from the object name and the wrapped service's
        /// name read through ICommonCapabilities. Only KSOfflineObjectsException is logged here;
        /// other exceptions pass through without being logged.
        /// </summary>
        public KSSDKObjectSync GetSdkObjectByName(string name)
        {
            try
            {
                return new KSSDKObjectSync(name, ((ICommonCapabilities)syncObjectService).ObjectServiceName);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError(e.ToString());
                throw e;
            }
        }

        public void StartSync(Dictionary<string, object> options, KSSyncCallback syncCallback, KSSyncProgressCallback lordevelSyncProgressCallback)
        {
            KSSyncLogger.Instance.LogTrace("ObjectService Start Sync Called.");
            // A null options map is replaced with an empty one only for the call to the service;
            // the completion handler below still reads the original options argument.
            Dictionary<string, object> syncOptions = options;
            if (syncOptions == null)
            {
                syncOptions = new Dictionary<string, object>();
            }

            // The handler is attached before StartSync runs so the service has something to call
            // when the session ends; exp being null means the service reported no exception.
            KSCompletionCallback callback = new KSCompletionCallback();
            callback.Completion += (obj, exp) =>
            {
                if (exp == null)
                {
                    if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> SyncResult = obj as Dictionary<string, object>;
                        // The "status" entry must be present; its text form is parsed as an int
                        // and compared with StatusSuccess. A non-success status skips the stats
                        // and name handling but still goes to the success callback below.
                        if (Convert.ToInt32(SyncResult["status"].ToString()) == KSSyncErrorCodes.StatusSuccess)
                        {
                            KSSyncLogger.Instance.LogInfo("Completed ObjectService Sync Session, invoking success callback");

                            KSStats syncStatsObj = null;
                            // The raw KSStats object is always removed from the result and is put
                            // back only as a dictionary when the options ask for stats. The caller
                            // therefore never receives the KSStats instance itself.
                            if (DictionaryUtility.TryGetValue(SyncResult, "syncStats", out syncStatsObj))
                            {
                                KSSyncLogger.Instance.LogDebug(syncStatsObj.SyncStats.ToString());
                                SyncResult.Remove("syncStats");
                                if (KSOptionsHelper.ShouldSendSyncStatsInResponse(options))
                                {
                                    // The "getSyncStats" option value decides whether ToDictionary
                                    // includes the inner stats.
                                    bool sendInnerStats = KSOptionsHelper.SendSyncStatsInResponse(options["getSyncStats"].ToString()) == KSStatsOptions.True;
                                    Dictionary<string, object> statsDict = syncStatsObj.ToDictionary(sendInnerStats);
                                    SyncResult.Add("syncStats", statsDict);
                                }
                            }

                            // Adds the service name, or overwrites an existing entry, so the
                            // caller can tell which service finished.
                            DictionaryUtility.AddOrUpdateDictionary(SyncResult, "objectServiceName", syncObjectService.Name);
                        }
                        KSSyncMFUtils.InvokeSuccessCallback(syncCallback, SyncResult, this.GetType().Name, ("Callbacks are not provided. Status of object service sync operation: " + SyncResult["status"].ToString()));
                    }
                    else
                    {
                        // A result that is not a dictionary, with no exception reported, becomes a
                        // generic sync error. It is stored under "errors" in a new dictionary and
                        // sent to the failure callback.
                        string errMsg = "Resultant object of objectService sync is not a instance of Dictionary.";
                        KSSyncLogger.Instance.LogError(errMsg);
                        Dictionary<string, object> SyncResult = new Dictionary<string, object>();
                        KSOfflineObjectsException offlineObjectsException =
                        new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError,
                                     "OfflineObjectsError",
                                     String.Format("{0}: {1}", "An error has occurred in the sync layer", errMsg));
                        // UserInfo is filled from the wrapped service and the new exception before
                        // the exception is handed on.
                        offlineObjectsException.UserInfo = KSCommonUtils.GetUserInfo(syncObjectService, offlineObjectsException);
                        SyncResult.Add("errors", offlineObjectsException);
                        KSSyncMFUtils.InvokeFailureCallback(syncCallback, SyncResult, this.GetType().Name, ("Callbacks are not provided. Status of object service sync operation: " + errMsg));
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogError(("ObjectService Sync Failed with error: " + exp.ToString()) + ". Invoking failure callback");
                    // Message text passed to InvokeFailureCallback, which also receives the
                    // exception and this class's name.
                    string methodname = "Callbacks are not provided. Status of object service sync operation: " + exp.ToString();
                    if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> SyncResult = obj as Dictionary<string, object>;
                        // When the service also returned a dictionary, its "syncErrors" entry
                        // replaces exp.SyncErrors. The field is cleared first, so a value that is
                        // not a dictionary leaves it null after the as-cast.
                        if (SyncResult.ContainsKey("syncErrors"))
                        {
                            exp.SyncErrors = null;
                            object syncStatObj;
                            if (DictionaryUtility.TryGetValue(SyncResult, "syncErrors", out syncStatObj))
                            {
                                exp.SyncErrors = syncStatObj as Dictionary<string, object>;
                            }
                        }
                    }
                    // UserInfo is set on every failure path, whether or not a result dictionary
                    // came with the exception.
                    exp.UserInfo = KSCommonUtils.GetUserInfo(syncObjectService, exp);
                    KSSyncMFUtils.InvokeFailureCallback(syncCallback, exp, this.GetType().Name, methodname);
                }
            };
            // Returns when the service's StartSync returns; the outcome reaches the caller only
            // through the handler above.
            syncObjectService.StartSync(syncOptions, callback, lordevelSyncProgressCallback);
        }


        public void CancelSync(KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("object service Cancel Sync Called.");
            bool syncCancelStatus = false;
            // The result dictionary holds the boolean "status" from CancelSync. True goes to the
            // success callback and false goes to the failure callback, with the same dictionary in
            // both cases.
            Dictionary<string, object> cancelSyncResult = null;
            try
            {
                syncCancelStatus = syncObjectService.CancelSync();
                cancelSyncResult = new Dictionary<string, object>();
                cancelSyncResult.Add("status", syncCancelStatus);
                if (syncCancelStatus)
                {
                    KSSyncLogger.Instance.LogInfo("object service Cancellation successful");
                    // The name passed with the callback is that of KSSDKObjectSync, not of this
                    // class.
                    KSSyncMFUtils.InvokeSuccessCallback(syncCallback, cancelSyncResult, typeof(KSSDKObjectSync).Name, "object Cancellation successful");
                }
                else
                {
                    KSSyncLogger.Instance.LogError("object service Cancellation failed");
                    KSSyncMFUtils.InvokeFailureCallback(syncCallback, cancelSyncResult, typeof(KSSDKObjectSync).Name, "object Cancellation failed");
                }
            }
            catch (OfflineObjects.Exceptions.KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("object service Cancellation failed with exception : " + e);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, e, typeof(KSSDKObjectSync).Name, "object Cancellation failed");
            }
        }

        /// <summary>
        /// Runs the rollback at once and passes true to OnSuccess. When there is no callback, the
        /// outcome is only logged through the missing-callback message.
        /// </summary>
        public void Rollback(KSSyncCallback callback)
        {
            KSSyncLogger.Instance.LogTrace("Rollback on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName);
            try
            {
                syncObjectService.Rollback();
                KSSyncLogger.Instance.LogInfo("Rollback on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " is successful.");
                if (callback != null)
                {
                    callback.OnSuccess(true);
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callback is not provided. Status of rollback on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " is : " + true.ToString(), typeof(KSSDKObjectServiceSync).Name);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Rollback of Object Service : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " failed with error: " + e.Message);
                if (callback != null)
                {
                    if (e is KSOfflineObjectsException)
                    {
                        callback.OnFailure(e);
                    }
                    else
                    {
                        callback.OnFailure(new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericRollbackError,
                                        "OfflineObjectsError",
                                        String.Format("{0}: {1}", "An error occurred while trying to perform rollback", e.Message),
                                        e));
                    }
                }
                else
                {
                    // With no callback, a failed rollback is only logged, so the caller gets no
                    // other sign of the error.
                    KSCommonUtils.PrintMissingCallbackMsg("Callback is not provided. Status of rollback on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " is : " + false.ToString(), typeof(KSSDKObjectServiceSync).Name);
                }
            }
        }

        /// <summary>
        /// Passes options to the service as given, null included, and reports true on success in
        /// the same way as Rollback.
        /// </summary>
        public void ClearData(Dictionary<string, object> options, KSSyncCallback callback)
        {
            KSSyncLogger.Instance.LogTrace("ClearData on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName);
            try
            {
                syncObjectService.ClearData(options);
                // The success log entry is written only when a callback exists; otherwise the
                // missing-callback message records the status instead.
                if (callback != null)
                {
                    KSSyncLogger.Instance.LogInfo("Clear data on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " is successful.");
                    callback.OnSuccess(true);
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callback is not provided. Status of clear data on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " is : " + true.ToString(), typeof(KSSDKObjectServiceSync).Name);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Clear data of Object Service : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " failed with error: " + e.Message);
                if (callback != null)
                {
                    // Exceptions of the library's own type pass through unchanged. Other
                    // exceptions are wrapped with SyncObjectServiceClearDataError, keeping the
                    // original message and the inner exception.
                    if (e is KSOfflineObjectsException)
                    {
                        callback.OnFailure(e);
                    }
                    else
                    {
                        callback.OnFailure(new KSOfflineObjectsException(KSSyncErrorCodes.SyncObjectServiceClearDataError,
                                        "OfflineObjectsError",
                                        String.Format("{0}: {1}", "An error occurred while trying to clear offline data on object service", e.Message),
                                        e));
                    }
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callback is not provided. Status of clear data on ObjectService : " + ((ICommonCapabilities)syncObjectService).ObjectServiceName + " is : " + false.ToString(), typeof(KSSDKObjectServiceSync).Name);
                }
            }
        }
    }
}
