/*
 * Exposes static entry points for application-wide offline sync: storing the claims token and
 * reporting parameters, setting up, dropping, resetting and rolling back the local store, running
 * select queries and starting a sync. Results go back through KSSyncCallback's OnSuccess and
 * OnFailure instead of return values, and most methods only log the status when no callback is
 * given. Reset chains Drop and then SyncSetup through an internal callback, so setup starts only
 * after the drop reports success. Rollback reads the object service list held by KSSetupManager
 * and fails with SyncGenericRollbackError when that list is null or empty.
 */
using System;
using System.Collections.Generic;
using SDKCommons.Database;
using OfflineObjects.Database;
using OfflineObjects.Engine;
using OfflineObjects.Logger;
using OfflineObjects.Exceptions;
using OfflineObjects.Utils;
using OfflineObjects.Setup;
using OfflineObjects.GenericObject;
using OfflineObjects.UploadCache;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Constants;

namespace OfflineObjects.SyncMFInterface
{
    public class KSApplicationSync
    {
        /// <summary>
        /// Engine singleton, read once when the type initializes; SyncSetup forwards to it.
        /// </summary>
        static readonly KSSyncEngine syncEngineInstance = KSSyncEngine.Instance;

        /// <summary>
        /// Class name, used as the log tag when StartSync reports a failure.
        /// </summary>
        static readonly string TAG = typeof(KSApplicationSync).Name;

        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private KSApplicationSync()
        {

        }
        public static void SetToken(string token)
        {
            KSSyncLogger.Instance.LogTrace("begin set token");

            // The token is held on KSSyncMFUtils rather than here, so it is set once for the
            // process instead of being passed to each call.
            KSSyncMFUtils.ClaimsToken = token;

            KSSyncLogger.Instance.LogDebug("token set for utils");
        }


        public static void SetReportingParams(string reportingParams)
        {
            KSSyncLogger.Instance.LogTrace("begin set reporting params");

            // Stored on KSSyncMFUtils in the same way as the claims token.
            KSSyncMFUtils.ReportingParams = reportingParams;

            KSSyncLogger.Instance.LogDebug("reportingParams set for utils");
        }


        public static void SyncSetup(Dictionary<string, Dictionary<string, string>> objectServicesList, Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogInfo("Application setup begin");

            KSCompletionCallback setUpDBCallback = new KSCompletionCallback();

            // Runs when the engine raises Completion; obj is expected to be a response dictionary
            // whose "status" entry chooses between OnSuccess and OnFailure.
            setUpDBCallback.Completion += (obj, e) =>
            {
                Dictionary<string, object> setUpResponse = obj as Dictionary<string, object>;
                if (syncCallback == null)
                {
                    KSSyncLogger.Instance.LogInfo("Callbacks are not provided. Status of setup operation: " + setUpResponse["status"]);
                    return;
                }
                // Status is read with ToString and parsed to int, so both a boxed number and a
                // numeric string compare against StatusSuccess; a null response goes to the
                // failure branch, which passes the event argument e as the error.
                if (setUpResponse != null && int.Parse(setUpResponse["status"].ToString()) == KSSyncErrorCodes.StatusSuccess)
                {
                    KSSyncLogger.Instance.LogInfo("Application setup completed, invoking success callback");
                    syncCallback.OnSuccess(setUpResponse);
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Application setup failed with error: " + e.Message + ". Invoking failure callback");
                    syncCallback.OnFailure(e);
                }
            };
            // The outcome is reported only through the Completion handler above; this method
            // itself returns nothing.
            syncEngineInstance.Setup(objectServicesList, options, setUpDBCallback);
        }


        public static void Drop(Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogInfo("Dropping all application level tables");

            try
            {
                // The drop runs synchronously, so the callback fires before Drop returns; a false
                // result becomes a DropDbFailed exception for the failure callback.
                bool dropStat = KSSyncEngine.DropAllApplicationTables(options);
                if (syncCallback == null)
                {
                    KSSyncLogger.Instance.LogInfo("Callbacks are not provided." + "Status of drop all tables: " + dropStat);
                    return;
                }
                if (dropStat)
                {
                    KSSyncLogger.Instance.LogInfo("Drop all tables is successful, invoking success callback");
                    syncCallback.OnSuccess(dropStat);
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Drop all tables failed, invoking failure callback");
                    syncCallback.OnFailure(new KSOfflineObjectsException(
                            KSSyncErrorCodes.DropDbFailed,
                            "OfflineObjectsError",
                            "An error occurred while dropping the database"));
                }
            }
            catch (KSOfflineObjectsException regularDropOfflineObjectsException)
            {
                // Only KSOfflineObjectsException is caught here; any other exception reaches the
                // caller, including Reset.
                KSSyncLogger.Instance.LogError("Drop all tables failed with error: " + regularDropOfflineObjectsException.ToString());
                if (syncCallback != null)
                {
                    syncCallback.OnFailure(regularDropOfflineObjectsException);
                }
            }
        }

        public static void Reset(Dictionary<string, Dictionary<string, string>> objectServicesList, Dictionary<string, object> options, KSSyncCallback resetCallback)
        {
            KSSyncLogger.Instance.LogInfo("Application reset is called, proceeding with application drop");

            // Internal callback that links the two steps: its Success handler starts setup with
            // the same options and the caller's callback, and its Failure handler forwards the
            // drop error to resetCallback.
            KSSyncCallback dropCallback = new KSSyncCallback();

            dropCallback.Success += successResponse =>
            {
                KSSyncLogger.Instance.LogInfo("Application drop is successful, proceeding with application setup");
                SyncSetup(objectServicesList, options, resetCallback);
            };

            dropCallback.Failure += regularDropOfflineObjectsException =>
            {
                KSSyncLogger.Instance.LogError("Application drop failed, invoking application reset failure callback " + regularDropOfflineObjectsException.ToString());
                resetCallback.OnFailure(regularDropOfflineObjectsException);
            };
            // Drop invokes dropCallback before returning, so setup has already been started by the
            // time this call ends.
            Drop(options, dropCallback);
        }

        public static void Rollback(KSSyncCallback rollbackCallback)
        {
            KSSyncLogger.Instance.LogTrace("Rollbacking the application sync state");

            // Stays true only if neither catch block ran; the success branch below is gated on it,
            // so a failure is never also reported as success.
            bool successResponse = true;

            try
            {
                List<PreparedStatement> preparedStatementsForRollbackForApplication = BuildPreparedStatementsForRollbackForApplication();
                // The statements of all object services run as one transaction, and the upload
                // cache is cleared only after it succeeds, because an exception skips the ClearAll
                // call.
                KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(preparedStatementsForRollbackForApplication);

                KSUploadCacheManager.Instance.ClearAll();
            }
            catch (KSOfflineObjectsException offlineObjectsException)
            {
                KSSyncLogger.Instance.LogError("Application rollback failed with error " + offlineObjectsException.Message);
                successResponse = false;
                if (rollbackCallback != null)
                {
                    rollbackCallback.OnFailure(offlineObjectsException);
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callbacks are not provided. Status of Rollback on Application: " + false.ToString(), typeof(KSApplicationSync).Name);
                }
            }
            catch (Exception exception)
            {
                // Exceptions other than KSOfflineObjectsException are wrapped as
                // SyncGenericRollbackError, with the original kept as the inner exception.
                KSSyncLogger.Instance.LogError("Application rollback failed with error " + exception.Message);
                successResponse = false;
                if (rollbackCallback != null)
                {
                    rollbackCallback.OnFailure(new KSOfflineObjectsException(
                        KSSyncErrorCodes.SyncGenericRollbackError,
                        "OfflineObjectsError",
                        string.Format("{0}: {1}", "An error occurred while trying to perform rollback", exception.Message),
                        exception));
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callbacks are not provided. Status of Rollback on Application: " + false.ToString(), typeof(KSApplicationSync).Name);
                }
            }

            if (successResponse)
            {
                if (rollbackCallback != null)
                {
                    KSSyncLogger.Instance.LogInfo("Application rollback is successful");
                    rollbackCallback.OnSuccess(true);
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callbacks are not provided. Status of Rollback on Application: " + successResponse.ToString(), typeof(KSApplicationSync).Name);
                }
            }
        }

        /// <summary>
        /// Collects the rollback statements of every object service named in the setup context
        /// without running them; any failure comes out as SyncGenericRollbackError.
        /// </summary>
        private static List<PreparedStatement> BuildPreparedStatementsForRollbackForApplication()
        {
            KSSyncLogger.Instance.LogTrace("Building preparedstatements for rollbacking the database to last sync state");

            List<PreparedStatement> preparedStatements = new List<PreparedStatement>();

            try
            {
                // List recorded by KSSetupManager during setup; its keys are the object service
                // names to roll back.
                Dictionary<string, Dictionary<string, string>> objectServicesListContext = KSSetupManager.Instance.ObjectServiceListContext;
                if (objectServicesListContext == null || objectServicesListContext.Count == 0)
                {
                    string rollBackFailedMsg = "Rollback should not be called without setup or after drop";
                    KSSyncLogger.Instance.LogError("Building prepared statements for rollback on application failed with error " + rollBackFailedMsg);

                    // This exception is caught by the catch block below and wrapped again, so the
                    // final message contains both texts.
                    throw new KSOfflineObjectsException(
    KSSyncErrorCodes.SyncGenericRollbackError,
    "OfflineObjectsError",
    string.Format("{0}: {1}", "An error occurred while trying to perform rollback", rollBackFailedMsg));
                }

                foreach (string ObjectServiceName in (objectServicesListContext).Keys)
                {
                    // Each service contributes its own statements, appended in the dictionary's
                    // enumeration order, which is the order the transaction runs them.
                    KSSDKObjectService objectService = KSSDKObjectService.GetInstanceByName(ObjectServiceName);
                    preparedStatements.AddRange(objectService.BuildPreparedStatementsForRollbackForObjectService());
                }
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("Building prepared statements For rollback on application failed with error " + exception.Message);
                throw new KSOfflineObjectsException(
    KSSyncErrorCodes.SyncGenericRollbackError,
    "OfflineObjectsError",
    string.Format("{0}: {1}", "An error occurred while trying to perform rollback", "Building prepared statements for rollback on application failed with error " + exception.Message),
    exception);
            }
            KSSyncLogger.Instance.LogInfo("Building prepared statements for rollbacking the database to last sync state is successful");
            return preparedStatements;
        }

        public static void ExecuteSelectQuery(string query, KSSyncCallback kSSyncCallback)
        {
            List<Dictionary<string, Object>> queryResult = null;
            KSSyncLogger.Instance.LogDebug("ExecuteSelectQuery started");
            var successResponse = true;

            try
            {
                // A query that fails validation is not run, so queryResult stays null and, when a
                // callback is given, OnSuccess is still called with null.
                if (KSCommonUtils.ValidateSQLQueryString(query))
                    queryResult = KSSyncDatabaseHelper.ExecuteSelectQuery(query);
            }
            catch (Exception exception)
            {
                successResponse = false;
                KSSyncLogger.Instance.LogError("Execute Select query failed with error : " + exception.Message);
                // Failure is reported here inside the catch block; successResponse being false
                // then stops the OnSuccess call below.
                if (kSSyncCallback != null)
                {
                    kSSyncCallback.OnFailure(exception);
                }
            }
            // Without a callback the status is only logged, at error level even when the query
            // succeeded.
            if (kSSyncCallback == null)

            {
                KSSyncLogger.Instance.LogError("Callbacks are not provided."
                    + "Status of execute select query : " + successResponse);
                return;
            }


            if (successResponse)
            {
                KSSyncLogger.Instance.LogDebug("Execute Select query is successful");
                kSSyncCallback.OnSuccess(queryResult);
            }
        }


        public static void StartSync(Dictionary<string, Object> options,
            KSSyncCallback syncCallback, KSSyncProgressCallback lordevelSyncProgressCallback)
        {
            KSSyncLogger.Instance.LogTrace("Application Sync Called.");
            try
            {
                // The helper singleton performs the sync and reports through the callbacks itself;
                // only exceptions thrown synchronously out of this call reach the catch block.
                KSApplicationSyncHelper.Instance.StartSync(options, syncCallback, lordevelSyncProgressCallback);
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError(
                    "Application Sync",
                    "Application Sync failed with error " + exception.Message);
                // Any exception type is wrapped as SyncGenericError; the original exception is
                // kept only as text in the message.
                KSOfflineObjectsException offlineObjectsException = new KSOfflineObjectsException(
                            KSSyncErrorCodes.SyncGenericError,
                            "OfflineObjectsError",
                            string.Format("{0}: {1}", "An error occurred while trying to perform rollback", "Application sync failed : " + exception.Message));
                // InvokeFailureCallback receives TAG and a fallback message, which cover the case
                // where syncCallback is null.
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, offlineObjectsException, TAG, "Callbacks are not provided. Application sync failed. ");
            }
        }
    }
}
