/*
 * Single shared engine that runs setup, per-object sync sessions and application-wide sync,
 * refusing overlapping work through one dictionary of running-task entries guarded by one lock.
 * Setup and application sync register string markers under fixed keys, while each object sync
 * registers its KSSyncingTask under the object's fully qualified name. The engine subscribes to
 * each syncing task it starts, and TaskEventReceived turns that task's end, error or cancellation
 * into removal of its entry and a result dictionary for the completion callback stored in the
 * task's input context. Application sync starts only when the dictionary is empty, and its marker
 * stays until ApplicationSyncCompleted is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TaskFramework.Constants;
using TaskFramework.Core;
using SDKCommons.CommonUtility;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Setup;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Listener;
using OfflineObjects.Logger;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Stats;
using OfflineObjects.SyncMFInterface;
using OfflineObjects.Tasks;
using OfflineObjects.Interfaces.Metadata;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Utils;

namespace OfflineObjects.Engine
{
    /// <summary>
    /// Implements ITaskListener so that every syncing task started here reports its state changes
    /// back through TaskEventReceived.
    /// </summary>
    internal class KSSyncEngine : ITaskListener
    {
        /// <summary>
        /// Fixed keys stored in runningSyncTasks next to per-object entries, so an active setup or
        /// application sync makes the dictionary non-empty and blocks
        /// CheckAndSetFlagForApplicationSync.
        /// </summary>
        private static readonly string RunningTaskKeyForSetup = "setupWithContext";
        private static readonly string RunningTaskKeyForApplicationSync = "applicationSync";
        /// <summary>
        /// Lazy with its default mode builds the engine once, on first access to Instance, even
        /// when several threads reach it together.
        /// </summary>
        private static readonly Lazy<KSSyncEngine> lazy = new Lazy<KSSyncEngine>(() => new KSSyncEngine());

        /// <summary>
        /// Setup and application-sync keys map to plain strings, and object keys map to their
        /// KSSyncingTask, which is why cancellation checks the entry's type before using it.
        /// </summary>
        private Dictionary<string, object> runningSyncTasks;
        private readonly object syncEngineLock = new object();

        /// <summary>
        /// Starts as true and is replaced on every Setup call by the value validated from the
        /// options.
        /// </summary>
        public bool TreatBooleanFieldValuesAsNumeric { get; private set; } = true;

        internal static KSSyncEngine Instance
        {
            get { return lazy.Value; }
        }

        /// <summary>
        /// Private, so Instance is the only way to reach the engine and every caller shares one
        /// runningSyncTasks dictionary.
        /// </summary>
        private KSSyncEngine()
        {
            this.runningSyncTasks = new Dictionary<string, object>();
        }

        /// <summary>
        /// The lock covers only the synchronous part of setup, and the setup marker added here
        /// outlives it until SetupTaskCompleted removes it. A second Setup arriving meanwhile gets
        /// a SetupInProgress error through its callback instead of starting again.
        /// </summary>
        internal void Setup(Dictionary<string, Dictionary<string, string>> objectServicesList, Dictionary<string, object> options, KSCompletionCallback completionCallback)
        {
            KSSyncLogger.Instance.LogTrace("Setup called");

            //mutual exclusion region
            //Restricting multiple setup invocation until one setup is active
            lock (this.syncEngineLock)
            {
                // Records whether this call added the setup marker, so the catch block removes
                // only a marker it owns and never one belonging to a setup already in progress.
                bool setupStarted = false;
                try
                {
                    // Runs before the in-progress check, so even a Setup call that is refused
                    // below still updates this option and initializes the database from its
                    // options.
                    this.TreatBooleanFieldValuesAsNumeric = KSOptionsHelper.ValidateTreatBooleanFieldValuesAsNumericOption(options);

                    //Initializing the database with the provided database path
                    KSSyncDatabaseHelper.InitializeDatabase(options);

                    //if setup not in progress, then start

                    object runningTask;
                    if (!this.runningSyncTasks.TryGetValue(RunningTaskKeyForSetup, out runningTask))
                    {
                        KSSyncLogger.Instance.LogInfo("Setup is started");
                        // The marker must be added before PerformUpgrade and KSSetupManager.Setup
                        // run. It is removed through SetupTaskCompleted, when the setup ends or
                        // fails below, so setup keeps blocking application sync until then.
                        this.runningSyncTasks.Add(RunningTaskKeyForSetup, "Setup in progress");
                        setupStarted = true;

                        // Database upgrades run before KSSetupManager.Setup, so setup works
                        // against the upgraded schema.
                        KSDatabaseUpgradeManager.Instance.PerformUpgrade();
                        // The callback is handed on here; this method itself calls it only when
                        // setup is refused or a KSOfflineObjectsException is caught.
                        KSSetupManager.Instance.Setup(options, objectServicesList, completionCallback);
                    }
                    else
                    {
                        //else, return error
                        KSSyncLogger.Instance.LogWarning("Setup is invoked while an instance is currently in progress");

                        // The existing marker is left in place, so the running setup still owns it
                        // and this refused call reports a null result with the error.
                        completionCallback.OnCompletion(null, new KSOfflineObjectsException(KSSyncErrorCodes.SetupInProgress, "OfflineObjectsError",
                                                                                          string.Format("{0}: {1}", "Setup is currently in progress for the application", "Setup is invoked while an instance is currently in progress")));
                    }
                }
                catch (KSOfflineObjectsException exception)
                {
                    // Only KSOfflineObjectsException is handled here, whether it comes from option
                    // validation, database initialization, the upgrade or the setup manager.
                    KSSyncLogger.Instance.LogError("Setup failed with error: " + exception.Message + " Stack trace: " + exception.StackTrace);
                    if (setupStarted)
                    {
                        // SetupTaskCompleted takes syncEngineLock again; C# locks are re-entrant
                        // on the same thread, so this nested acquisition does not block.
                        this.SetupTaskCompleted();
                    }

                    //preparing completion handler
                    completionCallback.OnCompletion(null, exception);
                }
            }
        }

        /// <summary>
        /// The callback is stored under "completionHandler", the key the error, cancellation and
        /// success handlers look up; with a null callback nothing is stored and those handlers
        /// report nothing for the task.
        /// </summary>
        private static void AddCompletionHandlerForTask(KSTask task, KSCompletionCallback completionCallback)
        {
            if (null != completionCallback)
            {
                task.InputContext.Add("completionHandler", completionCallback);
            }
        }

        /// <summary>
        /// When the object is null or KSSyncUtils says sync is not possible now, this returns
        /// without calling the completion handler, so the caller gets no result at all.
        /// </summary>
        internal void StartSyncSessionForObject(Dictionary<string, object> options, ISyncableObject syncableObject, KSCompletionCallback completionHandler, KSSyncProgressCallback syncProgressCallback)
        {
            if (syncableObject != null && KSSyncUtils.IsSyncPossibleNowOnObject(syncableObject))
            {
                this.StartSyncingTaskForObject(options, syncableObject, completionHandler, syncProgressCallback);
            }
        }

        /// <summary>
        /// Returns false for a null object and true only when the task's Cancel reports success. It
        /// throws when no entry exists under the object's fully qualified name (code 2900), when
        /// the entry is not a syncing task, or when Cancel itself throws.
        /// </summary>
        internal bool CancelSyncSessionForObject(ISyncableObject syncableObject)
        {
            bool isCancelled = false;

            if (syncableObject == null)
            {
                return false;
            }

            object currentTask = null;
            // Only the object's own fully qualified name is looked up, not its object service name
            // or its object names.
            if (DictionaryUtility.TryGetValue(this.runningSyncTasks, syncableObject.FullyQualifiedName, out currentTask) == true)
            {
                // Setup and application-sync markers are strings, so a matching key that does not
                // hold a KSSyncingTask is reported as having no cancellable task.
                if (currentTask is KSSyncingTask == false)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupNoSuchSyncingTaskForCancellation, "No Syncing Task for cancellation", "Task to be cancelled is not a SyncingTask");
                }

                KSSyncingTask syncingTask = (KSSyncingTask)currentTask;
                try
                {
                    isCancelled = syncingTask.Cancel();
                    if (isCancelled == true)
                    {
                        // Removed right away so a new sync for the object can start; the later
                        // Cancelled event removes the same key again, which Dictionary.Remove
                        // treats as a no-op.
                        this.runningSyncTasks.Remove(syncableObject.FullyQualifiedName);
                    }
                }
                catch (System.Exception exception)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncCancelFailure, "OfflineObjectsError",
                        "Sync cancellation failed", exception);
                }
            }
            else
            {
                throw new KSOfflineObjectsException(2900, "OfflineObjectsError",
                        "Sync not running currently !");
            }

            return isCancelled;
        }

        /// <summary>
        /// Everything runs under syncEngineLock, so the running check and the registration of the
        /// new task happen as one step and two callers cannot both start a sync for the same
        /// object.
        /// </summary>
        private void StartSyncingTaskForObject(Dictionary<string, object> options, ISyncableObject syncableObject, KSCompletionCallback completionHandler, KSSyncProgressCallback syncProgressCallback)
        {
            lock (this.syncEngineLock)
            {
                if (this.IsSyncRunningForObject(syncableObject) == true)
                {
                    // A status of -1 marks failure, as in the error and cancellation results;
                    // success uses 0.
                    Dictionary<string, object> result = new Dictionary<string, object>(2);
                    result.Add("status", -1);

                    KSSyncLogger.Instance.LogInfo("Sync is currently in progress for this object or object service");
                    completionHandler.OnCompletion(result, new KSOfflineObjectsException(KSSyncErrorCodes.SyncInProgress, "OfflineObjectsError", 
                        string.Format("{0}: {1}", "Sync is currently in progress for this object or object service", syncableObject.FullyQualifiedName)));
                }
                else
                {
                    // PrepareForSession runs only after the overlap check passes, so a refused
                    // request leaves the object's session state untouched.
                    this.PrepareTheSyncObjectForSyncSession(syncableObject);
                    
                    if(syncProgressCallback!=null)
                    {
                        // The progress listener is attached to the object, not the task, and only
                        // when the caller supplied a progress callback.
                        syncableObject.SubscribeForSyncProgressEvents(new KSSyncProgressEventListener(syncProgressCallback));
                    }
                                        
                    KSSyncingTask runnable = new KSSyncingTask(syncableObject, options);
                    runnable.InputContext.Add("syncOptions", options);
                    AddCompletionHandlerForTask(runnable, completionHandler);
                    // Add would throw on a duplicate key, but IsSyncRunningForObject has just
                    // ruled out an entry under this name while holding the same lock.
                    this.runningSyncTasks.Add(syncableObject.FullyQualifiedName, runnable);
                    // Registered and subscribed before Start, so any event the task raises, even
                    // during Start, reaches this engine and finds the entry to remove.
                    runnable.SubscribeForTaskUpdates(this);
                    runnable.Start();
                }
            }
        }

        private void PrepareTheSyncObjectForSyncSession(ISyncableObject syncableObject)
        {
            syncableObject.PrepareForSession();
        }

        // Returns true if the sync runnable object is running, else returns false.
        private bool IsSyncRunningForObject(ISyncableObject syncableObject)
        {
            // A sync counts as running when any related entry exists: the object's own fully
            // qualified name, or, for Object level, its object service name, or, for ObjectService
            // level, any of its object names. For example, an Object-level sync whose
            // ObjectServiceName is S is refused while an entry keyed S exists.
            bool found = false;
            string key = syncableObject.FullyQualifiedName;

            // An empty dictionary means nothing is running, so the lookups are skipped and false
            // is returned.
            if (DictionaryUtility.IsNonEmptyDictionary(this.runningSyncTasks))
            {
                if (DictionaryUtility.GetValueForKey(this.runningSyncTasks, key) != null)
                {
                    found = true;
                }
                else
                {
                    if (syncableObject.SyncLevel == KSSyncLevel.Object)
                    {
                        key = syncableObject.ObjectServiceName;
                        if (DictionaryUtility.GetValueForKey(this.runningSyncTasks, key) != null)
                        {
                            found = true;
                        }
                    }
                    else if (syncableObject.SyncLevel == KSSyncLevel.ObjectService)
                    {
                        // Check all object instances for this object service in the map
                        foreach (string instance in syncableObject.ObjectNames)
                        {
                            // Each object name is used as a key as it stands, and the first match
                            // ends the scan.
                            if (DictionaryUtility.GetValueForKey(this.runningSyncTasks, instance) != null)
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Runs under syncEngineLock, so completion callbacks fired from the handlers below run
        /// while the lock is held. A callback that starts or cancels a sync on the same thread
        /// re-enters the lock instead of blocking.
        /// </summary>
        public void TaskEventReceived(TaskEvent taskEvent)
        {
            lock (this.syncEngineLock)
            {
                if (taskEvent.CurrentTaskState == TaskState.Errored)
                {
                    KSSyncLogger.Instance.LogError("Task error in " + taskEvent.EventSourceTask + " : " + taskEvent.ErrorContext);
                }
                if (taskEvent.CurrentTaskState == TaskState.Ended || taskEvent.CurrentTaskState == TaskState.Errored || taskEvent.CurrentTaskState == TaskState.Cancelled)
                {
                    // Unsubscribing on every terminal state means the engine gets no further
                    // events from a finished task.
                    taskEvent.EventSourceTask.UnsubscribeForTaskUpdates(this);
                }
                this.HandlerForSyncingTask(taskEvent);
            }
        }

        /// <summary>
        /// Static and lock-free. When DropAllTables reports success, setup state and the object
        /// service map are also reset, so a later Setup starts from scratch; a false result skips
        /// the reset, and a KSOfflineObjectsException is logged and rethrown.
        /// </summary>
        internal static bool DropAllApplicationTables(Dictionary<string, object> options)
        {
            bool result = false;
            try
            {
                result = KSSyncDatabaseHelper.DropAllTables(options);
                if (result == true)
                {
                    KSSetupManager.Instance.Reset();
                    KSSDKObjectService.ClearObjectServiceMap();
                    KSSyncLogger.Instance.LogInfo("Dropped all tables from database");
                    result = true;
                }
            }
            catch (KSOfflineObjectsException exception)
            {
                KSSyncLogger.Instance.LogError("Error while DROPPING Table " + exception.ToString());
                throw exception;
            }
            return result;
        }

        /// <summary>
        /// Only syncing tasks are handled. On a terminal state the entry is removed before the
        /// completion callback runs, so a callback can immediately start a new sync for the same
        /// object.
        /// </summary>
        private void HandlerForSyncingTask(TaskEvent taskEvent)
        {
            if (taskEvent.EventSourceTask is KSSyncingTask)
            {
                if (taskEvent.CurrentTaskState == TaskState.Ended || taskEvent.CurrentTaskState == TaskState.Errored || taskEvent.CurrentTaskState == TaskState.Cancelled)
                {
                    ISyncableObject syncableObject = null;
                    // The syncable object is taken from the task's input context under
                    // "SyncObject", and its pending objects are cleared before the entry is
                    // removed.
                    if (DictionaryUtility.TryGetValue(taskEvent.EventSourceTask.InputContext, "SyncObject", out syncableObject))
                    {
                        syncableObject.ClearObjectsToPersist();
                        lock (this.syncEngineLock)
                        {
                            // Dictionary.Remove throws ArgumentNullException on a null key, so a
                            // null name skips the removal.
                            if (syncableObject.FullyQualifiedName != null)
                            {
                                this.runningSyncTasks.Remove(syncableObject.FullyQualifiedName);
                            }
                        }
                    }
                }
                // Exactly one handler runs per event, because a task event carries a single state:
                // Cancelled, Errored or Ended.
                if (taskEvent.CurrentTaskState == TaskState.Cancelled)
                {
                    this.HandleCancellationForTask(taskEvent.EventSourceTask);
                }
                else if (taskEvent.CurrentTaskState == TaskState.Errored)
                {
                    this.HandleErrorForTask(taskEvent.EventSourceTask);
                }
                if (taskEvent.CurrentTaskState == TaskState.Ended)
                {
                    this.HandleSuccessForTask(taskEvent.EventSourceTask);
                }
            }
        }

        /// <summary>
        /// Removing a key that is absent does nothing, so calling this more than once, or when
        /// setup never added its marker, is harmless.
        /// </summary>
        internal void SetupTaskCompleted()
        {
            lock (this.syncEngineLock)
            {
                this.runningSyncTasks.Remove(RunningTaskKeyForSetup);
            }
        }

        private void HandleErrorForTask(KSTask task)
        {
            // Built before the callback lookup, so the exception is created even when no callback
            // was registered.
            KSOfflineObjectsException exception = this.ErrorFromErrorContext(task.ErrorContext);
            KSCompletionCallback completionCallback = null;
            if (DictionaryUtility.TryGetValue(task.InputContext, "completionHandler", out completionCallback))
            {
                Dictionary<string, object> result = new Dictionary<string, object>(4);
                result.Add("status", -1);

                if (task is KSSyncingTask)
                {
                    // A failed sync still reports the upload and download errors collected in the
                    // task's output context, next to status -1.
                    AddListOfErrorMessagesAsSyncErrors(result, task);
                }
                completionCallback.OnCompletion(result, exception);
            }
        }

        /// <summary>
        /// Only syncing tasks get a callback here. Their result carries status -1 and a
        /// SyncCancelled exception whose inner exception comes from the task's error context.
        /// </summary>
        private void HandleCancellationForTask(KSTask task)
        {
            KSCompletionCallback completionCallback = null;
            if (DictionaryUtility.TryGetValue(task.InputContext, "completionHandler", out completionCallback))
            {
                Dictionary<string, object> result = new Dictionary<string, object>(4);
                result.Add("status", -1);

                KSOfflineObjectsException baseException = this.ErrorFromErrorContext(task.ErrorContext);
                if (task is KSSyncingTask)
                {
                    KSOfflineObjectsException exception = new KSOfflineObjectsException(KSSyncErrorCodes.SyncCancelled, "OfflineObjectsError", "Syncing operation has been cancelled", baseException);
                    AddListOfErrorMessagesAsSyncErrors(result, task);

                    completionCallback.OnCompletion(result, exception);
                }
            }
        }

        private KSOfflineObjectsException ErrorFromErrorContext(CollectionUtility.ReadOnlyDictionary<string, object> errorContext)
        {
            // A specific sync exception found in the error context wins; otherwise a generic
            // internal error wraps the list stored under "ErrorContext", which `as` turns into
            // null when the value is not a List<Exception>.
            KSOfflineObjectsException exception = KSSyncUtils.GetSyncExceptionFromTaskErrorContext(errorContext);
            if (exception != null)
            {
                return exception;
            }

            return new KSOfflineObjectsException(KSSyncErrorCodes.InternalGenericError, "OfflineObjectsError", "An internal error occurred",
                    errorContext["ErrorContext"] as List<System.Exception>);
        }

        /// <summary>
        /// Any task with a registered callback gets status 0. Syncing tasks also get their stats
        /// finished, elapsed time from StartTime and the count of synced records, a sync-end event
        /// posted, and syncStats plus any syncErrors added to the result.
        /// </summary>
        private void HandleSuccessForTask(KSTask task)
        {
            KSCompletionCallback completionCallback = null;
            if (DictionaryUtility.TryGetValue(task.InputContext, "completionHandler", out completionCallback))
            {
                Dictionary<string, object> result = new Dictionary<string, object>(4);
                if (task is KSSyncingTask)
                {
                    KSStats syncStats = null;

                    if (DictionaryUtility.TryGetValue(task.InputContext, "syncStats", out syncStats))
                    {
                        ulong startTime = syncStats.SyncStats.StartTime;

                        syncStats.SyncStats.SyncElapsedTime = PerformanceUtils.GetElapsedTime(startTime);

                        syncStats.SyncStats.SetNumberOfRecordsSynced();
                    }

                    ISyncableObject syncableObject = null;
                    if ((DictionaryUtility.TryGetValue(task.InputContext, "SyncObject", out syncableObject)))
                    {
                        // If no stats were found in the input context, syncStats is still null
                        // here and is passed on as null to both the event and the result.
                        KSSyncUtils.PostSyncSessionEndEventNotification(syncableObject, KSSyncSessionPhase.Sync, KSSyncSessionState.Ended, syncStats);
                        result.Add("syncStats", syncStats);
                        AddListOfErrorMessagesAsSyncErrors(result, task);
                    }
                }
                result.Add("status", 0);

                completionCallback.OnCompletion(result, null);
            }
        }

        internal static void HandleDownloadOnSyncObjectWithResponseMetadata(ISyncableObject syncObject, IDownloadResponseMetadata metadata)
        {
            // DateTime.Now.Ticks counts 100-nanosecond intervals; this start value goes to
            // GetElapsedTimeSince, and the figure is logged with an "ms" suffix.
            ulong startTime = (ulong)DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogTrace("DownloadProcessing Started");

            KSMetadataUtils.CheckForErrorsInMetadata(metadata);
            KSSyncLogger.Instance.LogTrace(PerformanceUtils.GetElapsedTimeSince(startTime) + " ms");
        }

        internal static void HandleUploadOnSyncObjectWithResponseMetadata(ISyncableObject syncObject, List<KSSDKObject> dataObjects, KSUploadResponseMetadata metadata)
        {
            if (syncObject != null)
            {
                // The metadata check comes first, so if it throws, OnObjectsUpload is never
                // reached for these objects.
                KSMetadataUtils.CheckForErrorsInMetadata(metadata);
                syncObject.OnObjectsUpload(dataObjects, metadata);
            }
        }

        /// <summary>
        /// Returns an empty list when the key is absent; a value of another type under the key
        /// makes the cast throw InvalidCastException.
        /// </summary>
        private static List<Dictionary<string, object>> GetSyncErrorsFromGivenContext(CollectionUtility.ReadOnlyDictionary<string, object> context, string key)
        {
            if (context.ContainsKey(key) == true)
            {
                return (List<Dictionary<string, object>>)context[key];
            }
            return new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Produces "syncErrors" as a dictionary with "upload" and "download" lists, leaving out
        /// empty ones and adding nothing when both are empty. For example, two upload errors and no
        /// download errors give syncErrors = { "upload": [2 entries] }. Each caller invokes this
        /// once per result, so the Add of "syncErrors" never meets an existing key.
        /// </summary>
        private static void AddListOfErrorMessagesAsSyncErrors(Dictionary<string, object> result, KSTask task)
        {

            Dictionary<string, object> errorResult = new Dictionary<string, object>();
            List<Dictionary<string, object>> uploadErrorMessages = GetSyncErrorsFromGivenContext(task.OutputContext, "uploadErrors");
            if (uploadErrorMessages.Count > 0)
            {
                errorResult.Add("upload", uploadErrorMessages);
            }
            List<Dictionary<string, object>> downloadErrorMessages = GetSyncErrorsFromGivenContext(task.OutputContext, "downloadErrors");
            if (downloadErrorMessages.Count > 0)
            {
                errorResult.Add("download", downloadErrorMessages);
            }
            if (errorResult.Count > 0)
            {
                result.Add("syncErrors", errorResult);
            }
        }

        /// <summary>
        /// The marker is removed under syncEngineLock, like every other change to
        /// runningSyncTasks.
        /// </summary>
        public void ApplicationSyncCompleted()
        {
            KSSyncLogger.Instance.LogDebug("runningTaskKeyForApplicationSync removed from runningSyncTasks");
            lock (this.syncEngineLock)
            {
                // Removing an absent key does nothing, so a call without a prior successful
                // CheckAndSetFlagForApplicationSync is harmless.
                this.runningSyncTasks.Remove(RunningTaskKeyForApplicationSync);
            }
        }

        /// <summary>
        /// Succeeds only when runningSyncTasks is empty, so any setup, object sync or earlier
        /// application sync blocks it. It returns true on success and throws SyncInProgress
        /// otherwise, so it never returns false.
        /// </summary>
        public bool CheckAndSetFlagForApplicationSync()
        {
            bool flagForApplicationSync = false;
            lock (syncEngineLock)
            {
                if (this.runningSyncTasks.Count == 0)
                {
                    flagForApplicationSync = true;
                    this.runningSyncTasks.Add(RunningTaskKeyForApplicationSync, "applicationSync");
                    KSSyncLogger.Instance.LogDebug("runningTasksKeyForApplicationSync is successfully put in runningSyncTasks");
                }
                else
                {
                    string message = "Could not start application sync, as another offline object operation is running";
                    KSSyncLogger.Instance.LogError(message);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInProgress, "OfflineObjectsError", message);
                }
            }

            return flagForApplicationSync;
        }
    }
}
