/*
 * Sets up one object service's metadata, starting from a metadata context taken out of the input
 * context. If the metadata table has no row for the service, a child downloader task is started;
 * otherwise the stored JSON is parsed and the task ends at once. Downloader state changes arrive
 * through TaskEventReceived under a lock. On Ended the downloaded JSON is parsed, stored on the
 * context and used to create tables; on Errored the JSON the context already holds is used
 * instead, after an offline version check. Both success paths put the parsed root metadata into
 * the output context under rootMetadataObject and set the state to Ended.
 */
using System;
using System.Collections.Generic;
using SDKCommons.CommonUtility;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Utils;
using OfflineObjects.ObjectModel;
using OfflineObjects.Setup.Utils;
using OfflineObjects.MetadataParser;
using OfflineObjects.Subtasks;
using OfflineObjects.Logger;

namespace OfflineObjects.Setup.Tasks
{
    internal class KSObjectServiceSetupTask : KSTask
    {
        #region Properties
        internal KSGenericDataFetcherTask MetadataDownloader { get; private set; }
        internal KSObjectServiceMetadataContext ObjectServiceMetadataContext { get; private set; }
        /// <summary>
        /// True only when the metadata table has no entry for this service; it decides both whether
        /// the downloader runs and whether CreateTables issues any DDL.
        /// </summary>
        internal bool ShouldCreateObjectTables { get; private set; }
        internal string ObjectServiceName { get; private set; }
        internal KSRootMetadataObject RootMetadataObject { get; private set; }
        /// <summary>
        /// Set to true when the downloader reports Errored, which makes
        /// ProcessJSONAndRootMetadataObject apply its version check; reset to false after a
        /// successful download.
        /// </summary>
        internal bool IsOffline { get; private set; }
        internal string MetadataURLString { get; private set; }
        internal string Version { get; private set; }
        /// <summary>
        /// Only assigned on the successful download path; it stays null when stored JSON is reused
        /// or when the offline fallback is taken.
        /// </summary>
        internal string FullMetadataJSON { get; private set; }

        #endregion

        #region Private variables
        /// <summary>
        /// Serializes TaskEventReceived so two downloader events cannot run HandleDownloaderTask at
        /// the same time.
        /// </summary>
        object LockthisObjectService = new object();
        #endregion

        #region Constructor
        internal KSObjectServiceSetupTask()
            : base(nameof(KSObjectServiceSetupTask))
        {
            try
            {
                IsOffline = false;
                // The downloader is registered as a subtask here but is started only from Execute,
                // and only when tables need creating.
                MetadataDownloader = new KSGenericDataFetcherTask();
                AddSubTask(MetadataDownloader);
            }
            catch (TaskException exception)
            {
                // The constructor does not rethrow, so a TaskException here leaves the object
                // constructed with only a log entry.
                KSSyncLogger.Instance.LogError(Name + " task Error " + exception.ToString());
            }
        }
        #endregion

        #region Task Methods
        public override void Execute()
        {
            try
            {
                // Without this key the task only logs and returns: no error is raised and the
                // state is not changed.
                if (InputContext.TryGetValue("objectServiceMetadataContext", out object syncDataSetObject))
                {
                    // The as cast gives null for a value of another type, and the next line then
                    // throws NullReferenceException, which the catch below does not handle because
                    // it only catches KSOfflineObjectsException.
                    ObjectServiceMetadataContext = syncDataSetObject as KSObjectServiceMetadataContext;
                    ShouldCreateObjectTables = !ObjectServiceMetadataContext.DoesMetadataTableContainObjectService();
                    InitializeLocalVariables();
                    if (ShouldCreateObjectTables)
                    {
                        // Subscription comes before Start so that a state change raised during
                        // Start is not missed.
                        MetadataDownloader.SubscribeForTaskUpdates(this);
                        PrepareInputsForMetadataDownloader();
                        MetadataDownloader.Start();
                    }
                    else
                    {
                        // Calls the parser directly, so stored JSON skips the blank-string check
                        // that ParseSetupMetadataJSONString performs.
                        RootMetadataObject = KSMetadataJSONParser.Parse(ObjectServiceMetadataContext.MetadataJSONString);
                        PopulateOutputContextAndSetStateToEnded();
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo(Name + " task input context doesn't contain object service metadata context with key objectServiceMetadataContext");
                }
            }
            catch (KSOfflineObjectsException exception)
            {
                RaiseError(exception);
            }
        }

        private void InitializeLocalVariables()
        {
            ObjectServiceName = ObjectServiceMetadataContext.Name;
            Version = ObjectServiceMetadataContext.ObjectServiceVersion;
        }

        void PrepareInputsForMetadataDownloader()
        {
            // The Errored branch later reads objectServiceName back from this same input context
            // to build its log message.
            MetadataDownloader.InputContext.Add("metadata_url", ObjectServiceMetadataContext.MetadataURL);
            MetadataDownloader.InputContext.Add("version", Version);
            MetadataDownloader.InputContext.Add("objectServiceName", ObjectServiceName);
        }

        public override void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (LockthisObjectService)
            {
                // Events from any other task are ignored.
                if (taskEvent.EventSourceTask.Equals(MetadataDownloader))
                {
                    HandleDownloaderTask(MetadataDownloader, taskEvent.CurrentTaskState);
                }
            }
        }

        void HandleDownloaderTask(KSTask metadataDownloader, TaskState currentState)
        {
            // States other than Ended and Errored fall through with nothing done, and the
            // subscription stays in place.
            if (currentState == TaskState.Ended)
            {
                metadataDownloader.UnsubscribeForTaskUpdates(this);
                if (metadataDownloader.OutputContext.TryGetValue("metadataJSONString", out object metadataJSON))
                {
                    // A key that is present but holds null ends the handler with no error and no
                    // state change.
                    if (metadataJSON != null)
                    {
                        string stringMetadataJSON = metadataJSON.ToString();
                        try
                        {
                            ProcessJSONAndRootMetadataObject(stringMetadataJSON);
                            IsOffline = false;
                            FullMetadataJSON = stringMetadataJSON;
                            // Must come before CreateTables, because CreateTablesForObjectService
                            // writes the context's MetadataJSONString into the metadata table row.
                            ObjectServiceMetadataContext.MetadataJSONString = stringMetadataJSON;
                            CreateTables();
                            PopulateOutputContextAndSetStateToEnded();
                        }
                        catch (KSOfflineObjectsException exception)
                        {
                            RaiseError(exception);
                        }
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo(metadataDownloader.Name + " task output context doesn't contain metadata json string with key metadataJSONString");
                    return;
                }
            }
            else if (currentState == TaskState.Errored)
            {
                // Set before ProcessJSONAndRootMetadataObject so that the offline version check
                // runs on this path.
                IsOffline = true;
                metadataDownloader.UnsubscribeForTaskUpdates(this);
                // Falls back to the JSON the context already carries; when there is none, the
                // error is built from the downloader's error context instead.
                var payLoad = ObjectServiceMetadataContext.MetadataJSONString;
                if (payLoad != null)
                {
                    string stringMetadataJSON = payLoad;
                    try
                    {
                        ProcessJSONAndRootMetadataObject(stringMetadataJSON);
                        ObjectServiceMetadataContext.MetadataJSONString = stringMetadataJSON;
                        CreateTables();
                        PopulateOutputContextAndSetStateToEnded();
                    }
                    catch (Exception exception)
                    {
                        RaiseError(exception);
                    }
                }
                else
                {
                    string errorDetail = $"Failed to retrieve network response for Object Service:  {MetadataDownloader.InputContext.GetValueForKey("objectServiceName")} {Version}";
                    KSSyncLogger.Instance.LogError(errorDetail);
                    Dictionary<string, object> errorContext = new Dictionary<string, object>();
                    foreach (var errorInfo in metadataDownloader.ErrorContext)
                    {
                        errorContext.Add(errorInfo.Key, errorInfo.Value);
                    }

                    KSOfflineObjectsException exception = KSSyncUtils.GetSyncExceptionFromTaskErrorContext(errorContext);

                    // When no exception can be derived from the error context, a generic refresh
                    // error carrying the logged detail is raised instead.
                    if (!(exception is null))
                    {
                        RaiseError(exception);
                    }
                    else
                    {
                        RaiseError(new KSOfflineObjectsException(KSSyncErrorCodes.SetupMetadataRefreshError, "OfflineObjectsError", $"Metadata refresh failed with an error: {errorDetail}"));
                    }
                }
            }
        }

        void ProcessJSONAndRootMetadataObject(string metadataJSON)
        {
            if (IsOffline)
            {
                string offlineVersion = ObjectServiceMetadataContext.OfflineObjectServiceVersion;
                string onlineVersion = ObjectServiceMetadataContext.ObjectServiceVersion;
                // Example: an offline version of "2" against an online version of "3" raises an
                // error, while "v2" against "V2" passes because case is ignored; an empty or
                // whitespace offline version skips the check.
                if (!string.IsNullOrWhiteSpace(offlineVersion) && !offlineVersion.Equals(onlineVersion, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    // Version holds the same value as onlineVersion, because
                    // InitializeLocalVariables copies it from ObjectServiceVersion.
                    var errMessage = $"offline setup failed due to version mismatch. existing version ={offlineVersion} and new version ={Version}";
                    KSSyncLogger.Instance.LogError(errMessage);
                    RaiseError(new KSOfflineObjectsException(KSSyncErrorCodes.SetupMetadataRefreshError, "OfflineObjectsError", $"Metadata refresh failed with an error: {errMessage}"));
                    return;
                }
            }
            // Throws KSOfflineObjectsException for null or whitespace JSON, and both callers catch
            // it.
            RootMetadataObject = KSMetadataUtils.ParseSetupMetadataJSONString(metadataJSON);
        }

        void CreateTables()
        {
            // Both handler paths reach this point only when the flag is true, since the downloader
            // is started only in that case.
            if (ShouldCreateObjectTables)
            {
                KSMetadataUtils.CreateTablesForObjectService(RootMetadataObject, ObjectServiceMetadataContext);
            }
        }

        void PopulateOutputContextAndSetStateToEnded()
        {
            // The output is filled before the state becomes Ended, so anything reacting to Ended
            // can already read rootMetadataObject.
            outputContext.Add("rootMetadataObject", RootMetadataObject);
            State = TaskState.Ended;
        }

        #endregion
    }
}
