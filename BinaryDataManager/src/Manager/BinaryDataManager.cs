/*
 * Manages downloads of binary column values from local databases, each keyed by a blob id that
 * DownloadTaskUtil resolves from database, table, column and primary-key values. A caller first
 * creates a task (asynchronously, reported through onCreateTask), then starts, resumes, pauses or
 * stops it by blob id. Failures are reported to the handler at once, while completion, pause and
 * the stop of a running task are reported later, when the task raises its Ended, Errored, Paused
 * or Cancelled event. Handlers wait in per-blob maps until that event takes them out, and
 * DownloadTaskUtil updates the stored metadata at each of those points. At most
 * MAX_PARALLEL_DOWNLOADS tasks run at once; the others wait in a list and start oldest first as
 * slots free. Path lookup and deletion of a stored binary are passed straight to DownloadTaskUtil.
 */
using BinaryDataManager.BinaryTask;
using BinaryDataManager.Constants;
using BinaryDataManager.Exception;
using BinaryDataManager.Misc;
using CollectionUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TaskFramework.Constants;
using TaskFramework.Core;

namespace BinaryDataManager.Manager
{
    /// <summary>
    /// Single shared manager for all binary downloads. A task moves from scheduledQueue (waiting
    /// for a slot) to inProgressQueue (running) to finishedQueue (done). It receives each
    /// subscribed task's state changes through TaskEventReceived. Calls and task events (on pool
    /// threads) change the queues under _syncObj and the maps as concurrent dictionaries.
    /// </summary>
    public class BinaryDataManager : ITaskListener
    {


        /// <summary>
        /// Tasks waiting for a slot. New tasks are added at the front and startNextDownloadTask
        /// takes the last one, so the list runs oldest first: scheduling A then B gives B, A, and A
        /// starts first.
        /// </summary>
        private LinkedList<DownloadTask> scheduledQueue;

        /// <summary>
        /// Running tasks; its Count compared with MAX_PARALLEL_DOWNLOADS decides whether another
        /// task may start. A task leaves this list on pause, on stop, or on its Ended or Errored
        /// event.
        /// </summary>
        private LinkedList<DownloadTask> inProgressQueue;

        /// <summary>
        /// Holds a task only from moveTaskToFinishedQueue until postProcess removes it a moment
        /// later, so outside those two calls it holds no task.
        /// </summary>
        private LinkedList<DownloadTask> finishedQueue;

        /// <summary>
        /// Created on the first getInstance call; the private constructor leaves that method as the
        /// only way to obtain an instance.
        /// </summary>
        private static BinaryDataManager binaryDataManager = null;
        /// <summary>
        /// One static lock serves both singleton creation and the three task lists. LinkedList has
        /// no synchronization of its own, and every list access in this class runs while this lock
        /// is held.
        /// </summary>
        private static object _syncObj = new object();

        /// <summary>
        /// Completion callbacks by blob id, stored by startDownload or resumeDownload and taken out
        /// once by postProcess; a second start for the same blob replaces the earlier entry.
        /// </summary>
        private IDictionary<string, BinaryDataHandler.onDownloadComplete> downloadCompleteHandlers;

        /// <summary>
        /// Pause callbacks by blob id, stored by pauseDownload before Pause is called and taken out
        /// by handlePauseEvent.
        /// </summary>
        private IDictionary<string, BinaryDataHandler.onDownloadPaused> downloadPauseHandlers;

        /// <summary>
        /// Cancel callbacks by blob id, stored by stopDownload and taken out by handleStopEvent, or
        /// by stopDownload's catch when the stop fails.
        /// </summary>
        private IDictionary<string, BinaryDataHandler.onDownloadCancelled> downloadCancelHandlers;

        /// <summary>
        /// One task per blob id. runcreateTask reuses an existing entry for the same id instead of
        /// making a second task, and deleteBinaryObject drops the entry.
        /// </summary>
        private IDictionary<string, DownloadTask> tasks;

        /// <summary>
        /// The lock is taken on every call, not only the first, so two threads racing on the first
        /// call still end up with the same single instance.
        /// </summary>
        public static BinaryDataManager getInstance()
        {
            lock (_syncObj)
            {
                if (binaryDataManager == null)
                {
                    binaryDataManager = new BinaryDataManager();
                }
                return binaryDataManager;
            }
        }

        /// <summary>
        /// The lists are plain and depend on _syncObj, while the maps are ConcurrentDictionary so
        /// callers and event threads can read them without the lock. Through the IDictionary
        /// interface, Remove on these maps is ConcurrentDictionary's atomic remove.
        /// </summary>
        private BinaryDataManager()
        {
            scheduledQueue = new LinkedList<DownloadTask>();
            inProgressQueue = new LinkedList<DownloadTask>();
            finishedQueue = new LinkedList<DownloadTask>();
            tasks = new ConcurrentDictionary<string, DownloadTask>();
            downloadCompleteHandlers = new ConcurrentDictionary<string, BinaryDataHandler.onDownloadComplete>();
            downloadPauseHandlers = new ConcurrentDictionary<string, BinaryDataHandler.onDownloadPaused>();
            downloadCancelHandlers = new ConcurrentDictionary<string, BinaryDataHandler.onDownloadCancelled>();
        }

        /// <summary>
        /// Resets the manager by forgetting every task and emptying all three lists in one hold of
        /// _syncObj, so no other locked list operation runs between the steps. Running tasks are
        /// unsubscribed and stopped, while waiting and finished tasks are only dropped. The three
        /// handler maps are left as they are.
        /// </summary>
        public void clearBinaryDataManagerState()
        {
            lock (_syncObj)
            {
                clearTasksMap();
                clearScheduledQueue();
                clearInProgressQueue();
                clearFinishedQueue();
            }
        }

        private void clearTasksMap()
        {
            if (tasks != null)
            {
                tasks.Clear();
            }
        }

        private void clearScheduledQueue()
        {
            if (scheduledQueue != null)
            {
                scheduledQueue.Clear();
            }
        }

        /// <summary>
        /// Each running task is unsubscribed before Stop, so any event its stop raises is not
        /// delivered to this manager and runs no cancel handler or metadata clearing.
        /// </summary>
        private void clearInProgressQueue()
        {

            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager clearInProgressQueue] cancelling all inProgressQueue tasks", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(clearInProgressQueue), 86);
            foreach (DownloadTask task in inProgressQueue)
            {
                task.UnsubscribeForTaskUpdates(this);
                task.Stop();
            }
            if (inProgressQueue != null)
            {
                inProgressQueue.Clear();
            }
        }

        private void clearFinishedQueue()
        {

            if (finishedQueue != null)
            {
                finishedQueue.Clear();
            }
        }

        /// <summary>
        /// Returns at once. The record lookup and task setup run on a separate Task, and the
        /// outcome reaches handler on that thread, possibly before or after the caller continues.
        /// </summary>
        public void createTask(String dbname, String tableName, String binaryColumnName, Dictionary<String, String> pkTable, Dictionary<String, Object> downloadConfig,
                            BinaryDataHandler.onCreateTask handler)
        {
            // Start queues the work on the current TaskScheduler; the Task object is not kept, so
            // the caller has nothing to await.
            new Task(() => { runcreateTask(dbname, tableName, binaryColumnName, pkTable, downloadConfig, handler); }).Start();
        }

        /// <summary>
        /// Resolves the record to its blob id, then registers one task per blob id. An existing
        /// task in any state but Started is reused, and its input context is replaced with the new
        /// configuration. Only a BinaryDataException becomes a failed handler call; other exception
        /// types leave the method without handler being invoked.
        /// </summary>
        public void runcreateTask(String dbname, String tableName, String binaryColumnName, Dictionary<String, String> pkTable, Dictionary<String, Object> downloadConfig,
                            BinaryDataHandler.onCreateTask handler)
        {
            try
            {
                // A null blob id means DownloadTaskUtil found no matching record, and it is
                // reported as CODE_BINARY_RECORD_DOES_NOT_EXIST.
                String blobId = DownloadTaskUtil.checkAndCreateDownloadTask(dbname, tableName, binaryColumnName, pkTable);
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, BinaryErrorConstants.MSG_BINARY_RECORD_DOES_NOT_EXIST);
                }
                DownloadTask task = null;

                // Re-creating a running download is refused with
                // CODE_TASK_ALREADY_STARTED_EXCEPTION. A task for the same blob in a paused,
                // ended, errored or cancelled state is kept and reconfigured below.
                if (tasks.ContainsKey(blobId))
                {
                    BinaryLogger.getSharedInstance.LogDebug("Task for blobId " + blobId + " already exists..", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(runcreateTask), 141);
                    tasks.TryGetValue(blobId, out task);
                    if (task.State == TaskState.Started)
                    {

                        BinaryLogger.getSharedInstance.LogError("[BinaryDataManager createTask] Task State is " + task.State + " Returning!! for blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(runcreateTask), 145);
                        throw new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION, BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, blobId);
                    }
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogInfo("creating download task for blobid " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(runcreateTask), 152);
                    task = new DownloadTask(blobId);
                }

                // Writes blob id, source database, table, column, primary keys and target file
                // path into the caller's own downloadConfig, so these keys are visible to the
                // caller afterwards and take the place of same-named entries it passed.
                setDownloadConfig(downloadConfig, dbname, tableName, binaryColumnName, pkTable, blobId);

                // Concat followed by ToDictionary builds a new dictionary with the same entries,
                // so keys added to the caller's downloadConfig later do not reach the task. The
                // values themselves, such as the pkTable dictionary, are the same objects in both.
                task.InputContext = new Dictionary<string, object>()
                .Concat(downloadConfig)
                .ToDictionary(x => x.Key, x => x.Value);

                // The indexer adds or replaces, so a reused task is stored again under its key.
                // The handler runs only after this, so a startDownload issued from inside the
                // handler finds the task.
                tasks[blobId] = task;
                invokeCreateTaskHandler(handler, blobId, true, null);
            }
            catch (BinaryDataException bde)
            {
                // On failure the handler receives a null blob id together with the errorCode and
                // errorMessage context.
                Dictionary<string, Object> errorContext = getErrorContextFromException(bde);
                invokeCreateTaskHandler(handler, null, false, errorContext);
            }
        }

        /// <summary>
        /// getFilePath throws BinaryDataException only for a null blob id, which runcreateTask has
        /// already ruled out before this call.
        /// </summary>
        private void setDownloadConfig(Dictionary<string, object> downloadConfig, string dbname, string tableName, string binaryColumnName, Dictionary<string, string> pkTable, String blobId)
        {
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.BLOB_ID, blobId);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.SOURCE_DB, dbname);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.TABLE_NAME, tableName);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.BINARY_COLUMN, binaryColumnName);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.PRIMARY_KEY_TABLE, pkTable);
            // The path depends on the blob id alone, so every task for the same record targets the
            // same file.
            string filePath = getFilePath(blobId);
            DictionaryUtil.AddOrUpdateDictionary(downloadConfig, BinaryConstants.FILE_PATH, filePath);
        }

        /// <summary>
        /// Asks DownloadTaskUtil for the path and reports it synchronously on the calling thread,
        /// without using the task map or the lists.
        /// </summary>
        public void getBinaryDataFilePath(string databaseName, string tableName, string binaryColumnName, Dictionary<string, string> primaryKeyTable, BinaryDataHandler.onFilePathReceived filePathRecievedHandler)
        {
            try
            {
                BinaryLogger.getSharedInstance.LogTrace(string.Format("[BinaryDataManager getBinaryDataFilePath] - input received databaseName {0} tableName {1}  binaryColumn {2} primary keys {3}", databaseName, tableName, binaryColumnName, primaryKeyTable), "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(getBinaryDataFilePath), 216);
                String filePath = DownloadTaskUtil.getFilePathForBinary(databaseName, tableName, binaryColumnName, primaryKeyTable);
                BinaryLogger.getSharedInstance.LogDebug("[BinaryDataManager getBinaryDataFilePath] filePath from DownloadTaskUtil is " + filePath, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(getBinaryDataFilePath), 220);
                // filePathRecievedHandler is invoked without a null check, so callers must pass a
                // handler.
                filePathRecievedHandler.Invoke(true, filePath, null);
            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] caught exception  " + bde, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(getBinaryDataFilePath), 226);
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] errorContext received " + errorContext, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(getBinaryDataFilePath), 228);
                filePathRecievedHandler.Invoke(false, null, errorContext);
            }
        }

        /// <summary>
        /// Deletes the stored binary through DownloadTaskUtil and, when that returns a result,
        /// forgets the task for that blob so a later createTask builds a new one. The task is only
        /// removed from the map; it is not stopped and stays in whichever list holds it. An empty
        /// result map produces no handler call.
        /// </summary>
        public void deleteBinaryObject(String databaseName, String tableName, String binaryColumnName, Dictionary<String, string> primaryKeyTable, Dictionary<String, Object> options, BinaryDataHandler.onBinaryDeleteComplete binaryDeleteCompleteHandler)
        {
            try
            {
                BinaryLogger.getSharedInstance.LogTrace(string.Format("[BinaryDataManager deleteBinaryObject] - input received databaseName {0} tableName {1}  binaryColumn {2} primary keys {3}", databaseName, tableName, binaryColumnName, primaryKeyTable), "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(deleteBinaryObject), 237);
                Dictionary<String, Object> resultMap = DownloadTaskUtil.checkAndDeleteBinaryObject(databaseName, tableName, binaryColumnName, primaryKeyTable, options);
                if (resultMap.Count > 0)
                {
                    // The result's "BlobID" entry links the deleted record back to its key in the
                    // task map.
                    String blobId = resultMap["BlobID"].ToString();
                    if (tasks.ContainsKey(blobId))
                    {
                        tasks.Remove(blobId);
                    }
                    binaryDeleteCompleteHandler.Invoke(true, resultMap, null);
                }
            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] caught exception  " + bde, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(deleteBinaryObject), 254);
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager getBinaryDataFilePath] errorContext received " + errorContext, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(deleteBinaryObject), 256);
                binaryDeleteCompleteHandler.Invoke(false, null, errorContext);
            }
        }
        /// <summary>
        /// Throwing BinaryDataException for a null id, instead of letting Path.Combine throw
        /// ArgumentNullException, lets the callers' BinaryDataException catches report it through
        /// their handlers.
        /// </summary>
        private String getFilePath(String blobId)
        {
            if (blobId == null)
            {
                throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED, BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + "for startDownload");
            }
            // Example: blob id "7" yields PARENT_DIRECTORY_PATH joined with "7" by the platform's
            // directory separator.
            String filePath = Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, blobId);
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager - getFilePath] File Path for the data persistent task " + filePath, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(getFilePath), 281);
            return filePath;
        }

        /// <summary>
        /// Copies the stored download progress into the task's input context just before a start or
        /// resume, so the task gets the byte count already downloaded and, when known, the total
        /// size.
        /// </summary>
        private void setMetadataForDownload(string dbname, string blobId, Dictionary<String, Object> inputContext)
        {
            Dictionary<string, string> metadata = DownloadTaskUtil.getMetadataForBinaryDownload(dbname, blobId);
            // Convert.ToInt32 on the stored string returns 0 for null, throws FormatException for
            // non-numeric text and OverflowException above int.MaxValue (about 2 GB). Neither is a
            // BinaryDataException, so startDownload and resumeDownload do not catch them.
            int totalBytesDownloaded = Convert.ToInt32(metadata[BinaryConstants.TOTAL_BYTES_DOWNLOADED]);
            DictionaryUtil.AddOrUpdateDictionary(inputContext, BinaryConstants.TOTAL_BYTES_DOWNLOADED, totalBytesDownloaded);
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager setMetadataForDownload] totalBytesDownloaded so far " + totalBytesDownloaded, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(setMetadataForDownload), 302);
            // The size is read under the literal key "fileSize". A value of 0 or below is not
            // written, so for "0" any TOTAL_FILE_SIZE already in the context from an earlier run
            // remains, and otherwise the key stays absent.
            int fileSize = Convert.ToInt32(metadata["fileSize"]);
            if (fileSize > 0)
            {
                DictionaryUtil.AddOrUpdateDictionary(inputContext, BinaryConstants.TOTAL_FILE_SIZE, fileSize);
                BinaryLogger.getSharedInstance.LogInfo("[BinaryDataManager setMetadataForDownload] totalFileSize is " + fileSize, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(setMetadataForDownload), 310);
            }
        }

        /// <summary>
        /// With a null handler the task is still registered, but the result goes unreported.
        /// </summary>
        private void invokeCreateTaskHandler(BinaryDataHandler.onCreateTask handler, string blobId, bool isSuccess, Dictionary<String, Object> errorContext)
        {
            if (handler != null)
            {
                handler.Invoke(blobId, isSuccess, errorContext);
            }
        }

        /// <summary>
        /// Looks up a created task, refreshes its progress metadata, records the completion handler
        /// and passes to executeDownloadTask. Success is not reported here: postProcess calls the
        /// handler when the task ends or errors, on the thread that raises that event. A
        /// BinaryDataException, including a refused start, reaches the handler at once with success
        /// false and NULL_FILE_PATH.
        /// </summary>
        public void startDownload(String blobId, BinaryDataHandler.onDownloadComplete downloadCompleteHandler)
        {
            try
            {
                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager startDownload] starting download for blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(startDownload), 338);
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED, BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + " for startDownload");
                }
                if (!tasks.ContainsKey(blobId))
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED + "for id" + blobId, blobId);
                }
                DownloadTask task = tasks[blobId];
                // The source database name comes from the context that setDownloadConfig filled
                // when the task was created.
                Dictionary<String, Object> inputContext = task.getInputContext();
                string dbname = inputContext[BinaryConstants.SOURCE_DB].ToString();
                setMetadataForDownload(dbname, blobId, inputContext);
                // Stored before executeDownloadTask, so even a task that finishes right after
                // Start finds its handler in the map.
                downloadCompleteHandlers[blobId] = downloadCompleteHandler;
                executeDownloadTask(blobId, task);
            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager startDownload] Caught BinaryDataException " + bde, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(startDownload), 364);
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                if (downloadCompleteHandler != null)
                {
                    downloadCompleteHandler.Invoke(blobId, false, BinaryConstants.NULL_FILE_PATH, errorContext);
                }
            }
        }

        /// <summary>
        /// Takes the same steps as startDownload and differs only in log and message text, so a
        /// paused, errored or never-started task can be passed to either method.
        /// </summary>
        public void resumeDownload(String blobId, BinaryDataHandler.onDownloadComplete downloadCompleteHandler)
        {
            try
            {
                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager resumeDownload] starting download for blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(resumeDownload), 382);
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED, BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + "for resumeDownload");
                }
                if (!tasks.ContainsKey(blobId))
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED + " for id " + blobId, blobId);
                }
                DownloadTask task = tasks[blobId];
                Dictionary<String, Object> inputContext = task.getInputContext();
                string dbname = inputContext[BinaryConstants.SOURCE_DB].ToString();
                setMetadataForDownload(dbname, blobId, inputContext);
                downloadCompleteHandlers[blobId] = downloadCompleteHandler;
                executeDownloadTask(blobId, task);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager resumeDownload] Caught BinaryDataException " + bde, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(resumeDownload), 412);
                if (downloadCompleteHandler != null)
                {
                    downloadCompleteHandler.Invoke(blobId, false, BinaryConstants.NULL_FILE_PATH, errorContext);
                }
            }
        }

        /// <summary>
        /// The state check and scheduleTaskToStart run before the lock is taken. Under _syncObj the
        /// task is queued at the front and subscribed, and checkAndStartExecution starts it right
        /// away if a slot is free. Any other state, such as Started, Ended or Cancelled, is refused
        /// with CODE_TASK_ALREADY_STARTED_EXCEPTION, which the calling start or resume method
        /// passes to its handler.
        /// </summary>
        private void executeDownloadTask(String blobId, DownloadTask task)
        {
            if (canTaskBeStarted(task))
            {
                task.scheduleTaskToStart();
                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager executeDownloadTask] good state to start task " + task.State + " for blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(executeDownloadTask), 431);
                lock (_syncObj)
                {
                    // Contains keeps a task from being queued twice, and because the subscription
                    // sits in the same branch, a task is subscribed only when it enters
                    // scheduledQueue.
                    if (!scheduledQueue.Contains(task))
                    {
                        scheduledQueue.AddFirst(task);
                        task.SubscribeForTaskUpdates(this);
                    }
                    // Called with the task just queued, so a free slot starts this task now even
                    // if older tasks are still waiting.
                    checkAndStartExecution(task);
                }
            }
            else
            {

                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager executeDownloadTask]Task State is " + task.State + " Returning!! for blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(executeDownloadTask), 442);

                throw new BinaryDataException(BinaryErrorConstants.CODE_TASK_ALREADY_STARTED_EXCEPTION, BinaryErrorConstants.MSG_TASK_ALREADY_STARTED_EXCEPTION, blobId);
            }

        }

        /// <summary>
        /// Errored is accepted so a failed download can be started again; a Started, Ended or
        /// Cancelled task cannot be scheduled.
        /// </summary>
        private bool canTaskBeStarted(DownloadTask task)
        {
            return (task.State == TaskState.NotStarted || task.State == TaskState.Paused
                || task.State == TaskState.Errored);
        }





        /// <summary>
        /// Only a Started task can be paused; any other state reaches the handler as
        /// CODE_INVALID_STATE_FOR_BINARY_OPERATION with success false. Success is not reported
        /// here: handlePauseEvent calls the stored handler when the task raises Paused, after the
        /// paused state is written to the metadata.
        /// </summary>
        public void pauseDownload(String blobId, BinaryDataHandler.onDownloadPaused pauseDownloadHandler)
        {
            try
            {
                if (blobId == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED, BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + " for pauseDownload");
                }
                if (!tasks.ContainsKey(blobId))
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, BinaryErrorConstants.MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED + " for pauseDownload");
                }
                DownloadTask task = tasks[blobId];
                if (task == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED + " for id " + blobId, blobId);
                }
                BinaryLogger.getSharedInstance.LogInfo("[BinaryDataManager pauseDownload] taskState is " + task.State + " blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(pauseDownload), 488);
                if (task.State == TaskState.Started)
                {
                    // Stored before Pause so that the Paused event, which may arrive on another
                    // thread right away, finds the handler.
                    downloadPauseHandlers[blobId] = pauseDownloadHandler;
                    task.Pause();
                    // Removing the task frees its parallel slot right away, before the PAUSED
                    // event is handled, and the next scheduled download takes it.
                    lock (_syncObj)
                    {
                        inProgressQueue.Remove(task);
                        startNextDownloadTask();
                    }
                }
                else
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION, BinaryErrorConstants.MSG_INVALID_STATE_FOR_BINARY_OPERATION + " for pauseDownload " + task.State + " ", blobId);
                }

            }
            catch (BinaryDataException bde)
            {
                BinaryLogger.getSharedInstance.LogError("[BinaryDataManager pauseDownload] - caught exception " + bde, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(pauseDownload), 509);
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                if (pauseDownloadHandler != null)
                {
                    pauseDownloadHandler.Invoke(blobId, false, null, errorContext);
                }
            }
        }

        /// <summary>
        /// The handler is recorded before stopping, so handleStopEvent can report the outcome once
        /// the CANCELLED event arrives. For states other than NOT_STARTED, PAUSED and IN_PROGRESS,
        /// only the handler is recorded.
        /// </summary>
        public void stopDownload(String blobId, BinaryDataHandler.onDownloadCancelled donwloadCancelHandler)
        {
            DownloadTask task;
            // For an unknown id TryGetValue leaves task null, and the try block turns that into
            // CODE_DOWNLOAD_TASK_NOT_CREATED.
            tasks.TryGetValue(blobId, out task);
            try
            {
                if (task == null)
                {
                    throw new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, BinaryErrorConstants.MSG_DOWNLOAD_TASK_NOT_CREATED + " for id " + blobId, blobId);
                }
                downloadCancelHandlers[blobId] = donwloadCancelHandler;
                if (task.State == TaskState.NotStarted || task.State == TaskState.Paused)
                {
                    // A NOT_STARTED or PAUSED task is taken out of the queue and unsubscribed; no
                    // CANCELLED event reaches this manager for it, so its partial file and
                    // metadata are cleared here as that event does for a running download.
                    lock (_syncObj)
                    {
                        scheduledQueue.Remove(task);
                    }
                    task.UnsubscribeForTaskUpdates(this);
                    // The file is deleted before handleStopEvent runs, so the handler learns of
                    // success only after both the file and the metadata are gone. handleStopEvent
                    // calls and removes the stored handler itself, so this branch completes the
                    // stop synchronously.
                    new FileHandler(getFilePath(blobId)).DeleteFile();
                    handleStopEvent(task);
                }
                else if (task.State == TaskState.Started)
                {
                    // For a running task the handler runs later, from handleStopEvent when the
                    // Cancelled event arrives. The slot is freed now, so a waiting task can start
                    // without waiting for that event.
                    task.Stop();
                    lock (_syncObj)
                    {
                        inProgressQueue.Remove(task);
                        startNextDownloadTask();
                    }
                }
            }
            catch (BinaryDataException bde)
            {
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                if (donwloadCancelHandler != null)
                {
                    donwloadCancelHandler.Invoke(blobId, false, errorContext);
                }
                // Removing the handler means a later Cancelled event cannot report this call a
                // second time.
                downloadCancelHandlers.Remove(blobId);
            }
        }

        /// <summary>
        /// Failures raised as BinaryDataException are reported in this two-key shape: "errorCode"
        /// from ErrorCode and "errorMessage" from the exception's ErrorDomain. A null argument
        /// throws NullReferenceException, which ProcessErrorContext's catch turns into the generic
        /// error.
        /// </summary>
        private Dictionary<string, object> getErrorContextFromException(BinaryDataException bde)
        {
            Dictionary<String, Object> errorContext = new Dictionary<string, object>();
            errorContext.Add("errorCode", bde.ErrorCode);
            errorContext.Add("errorMessage", bde.ErrorDomain);
            return errorContext;
        }

        /// <summary>
        /// Starts a task only when fewer than MAX_PARALLEL_DOWNLOADS are running. Otherwise it
        /// stays in scheduledQueue until startNextDownloadTask runs after another task ends, pauses
        /// or stops.
        /// </summary>
        private void checkAndStartExecution(DownloadTask task)
        {
            // Every caller holds _syncObj, so the Count read and the moves below cannot interleave
            // with another thread. When the cap is reached nothing happens and the task stays
            // queued.
            if (inProgressQueue.Count < BinaryConstants.MAX_PARALLEL_DOWNLOADS)
            {
                // A task that was paused or cancelled before its turn came is left in
                // scheduledQueue and not started.
                if (task.State == TaskState.Paused || task.State == TaskState.Cancelled)
                {
                    BinaryLogger.getSharedInstance.LogDebug("Task is paused. Move aside..", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(checkAndStartExecution), 591);
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogInfo("InProgress queue has empty slots.. triggering download..", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(checkAndStartExecution), 594);
                    // The task moves between the lists and Start is called under the same lock, so
                    // a second thread cannot start another task into the same slot.
                    scheduledQueue.Remove(task);
                    inProgressQueue.AddFirst(task);
                    task.Start();
                }
            }
        }

        /**
         * Actions to be performed on receipt of download completion
         * 
         ***/
        public void TaskEventReceived(TaskEvent Event)
        {
            // Runs on whatever thread the task raises its event from. Only Ended and Errored free
            // a slot here; any state other than those four is ignored.
            DownloadTask task = (DownloadTask)Event.EventSourceTask;
            if (isTaskCompleted(Event))
            {
                BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager taskEventReceived] End state received from task.." + task + " state " + Event.CurrentTaskState, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(TaskEventReceived), 612);
                moveTaskToFinishedQueue(task);
                // Ended means success and Errored failure. This picks only the metadata state that
                // postProcess writes, while the handler's outcome is decided from the task's error
                // list.
                bool isTaskSuccessful = (Event.CurrentTaskState == TaskState.Ended ? true : false);
                postProcess(task, isTaskSuccessful);
                // startNextDownloadTask touches the lists and so needs the lock. A C# lock is
                // reentrant, so this also works when the event is raised on a thread already
                // holding _syncObj inside checkAndStartExecution.
                lock (_syncObj)
                {
                    startNextDownloadTask();
                }
            }
            else if (Event.CurrentTaskState == TaskState.Paused)
            {
                handlePauseEvent(task);
            }
            else if (Event.CurrentTaskState == TaskState.Cancelled)
            {
                handleStopEvent(task);
            }
        }

        /// <summary>
        /// Ended and Errored are the end states that free a slot; Paused and Cancelled take
        /// separate paths with their own handlers.
        /// </summary>
        private bool isTaskCompleted(TaskEvent Event)
        {
            return Event.CurrentTaskState == TaskState.Ended || Event.CurrentTaskState == TaskState.Errored;
        }

        /// <summary>
        /// Called after each end event, pause and stop, so each freed slot lets at most one waiting task
        /// start.
        /// </summary>
        private void startNextDownloadTask()
        {
            if (scheduledQueue.Count > 0)
            {
                // Last() is the oldest waiting task because new ones enter with AddFirst;
                // scheduling A, B and C leaves C, B, A, and A is started next.
                DownloadTask task = scheduledQueue.Last();
                BinaryLogger.getSharedInstance.LogDebug("[BinaryDataManager startNextDownloadTask] next task to be started " + task, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(startNextDownloadTask), 653);
                // start next task
                checkAndStartExecution(task);
            }
        }

        /// <summary>
        /// Taking the task out of inProgressQueue here frees its slot before TaskEventReceived
        /// calls startNextDownloadTask.
        /// </summary>
        private void moveTaskToFinishedQueue(DownloadTask task)
        {
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager taskEventReceived] Task " + task + " moved to finishedQueue ", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(moveTaskToFinishedQueue), 664);
            lock (_syncObj)
            {
                inProgressQueue.Remove(task);
                finishedQueue.AddFirst(task);
            }
        }

        /// <summary>
        /// Completes a stop by clearing the blob's stored metadata through DownloadTaskUtil, then
        /// reporting to the handler that stopDownload stored. The handler is taken out of the map
        /// first, so it is called at most once. Without a stored handler the metadata is still
        /// cleared and the result goes unreported.
        /// </summary>
        private void handleStopEvent(DownloadTask task)
        {
            object source;
            // The four keys read here are written by setDownloadConfig when the task is created,
            // and one out variable is reused for each lookup.
            task.getInputContext().TryGetValue(BinaryConstants.SOURCE_DB, out source);
            string dbName = source.ToString();

            task.getInputContext().TryGetValue(BinaryConstants.TABLE_NAME, out source);
            string tableName = source.ToString();

            task.getInputContext().TryGetValue(BinaryConstants.BINARY_COLUMN, out source);
            string binaryColumnName = source.ToString();

            task.getInputContext().TryGetValue(BinaryConstants.BLOB_ID, out source);
            string blobId = source.ToString();

            BinaryDataHandler.onDownloadCancelled stopHandler = null;
            downloadCancelHandlers.TryGetValue(blobId, out stopHandler);
            downloadCancelHandlers.Remove(blobId);

            // A BinaryDataException while clearing is reported as failure and ends the method, so
            // the handler never receives both a failure and a success.
            try
            {
                DownloadTaskUtil.clearBinaryMetadata((dbName).ToString(), tableName, binaryColumnName, blobId);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                if (stopHandler != null)
                {
                    stopHandler.Invoke(blobId, false, errorContext);
                }
                return;
            }
            if (stopHandler != null)
            {
                stopHandler.Invoke(blobId, true, null);
            }
        }

        /// <summary>
        /// Writes the paused state, with the current output path and size, to the metadata, then
        /// tells the pause handler what the task produced. A metadata failure is reported as
        /// failure with the exception's error context, and the task's contexts are not sent.
        /// </summary>
        private void handlePauseEvent(DownloadTask task)
        {
            string blobId = task.getInputContext()[BinaryConstants.BLOB_ID].ToString();
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager handlePauseEvent] received pause event from task " + task + " for blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(handlePauseEvent), 715);
            // Read with the indexer, so the entry must exist; pauseDownload stores it before
            // calling Pause.
            BinaryDataHandler.onDownloadPaused pauseHandler = downloadPauseHandlers[blobId];
            downloadPauseHandlers.Remove(blobId);
            try
            {
                updateBinaryMetadata(task, BinaryConstants.DOWNLOAD_PAUSED);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                if (pauseHandler != null)
                {
                    pauseHandler.Invoke(blobId, false, null, errorContext);
                }
                return;
            }
            if (pauseHandler != null)
            {
                // The task's error list decides the outcome. The cast expects the "ErrorContext"
                // entry to hold a List of exceptions; an empty list gives success with the output
                // context from GetShallowCopy, and otherwise failure with the error context from
                // GetShallowCopy.
                if (((List<System.Exception>)task.ErrorContext["ErrorContext"]).Count == 0)
                {
                    Dictionary<string, Object> outputContext = task.OutputContext.GetShallowCopy();
                    BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager handlePauseEvent] Output Context for blobId " + blobId + " is " + outputContext, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(handlePauseEvent), 738);
                    pauseHandler.Invoke(blobId, true, outputContext, null);

                }
                else
                {
                    Dictionary<string, Object> errorContext = task.ErrorContext.GetShallowCopy();
                    BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager handlePauseEvent] Error Context for blobId " + blobId + " is " + errorContext, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(handlePauseEvent), 744);
                    pauseHandler.Invoke(blobId, false, null, errorContext);
                }
            }
        }

        /// <summary>
        /// Builds three metadata strings, "state", "localPath" and "size", from the task and writes
        /// them through DownloadTaskUtil to the task's source database. Example: output with
        /// FILE_PATH and TOTAL_FILE_SIZE 5000 writes that path and size "5000", while output with
        /// neither key writes NULL_FILE_PATH and "0". The row count is returned but both callers
        /// ignore it, and only a count of exactly 1 is logged.
        /// </summary>
        private int updateBinaryMetadata(DownloadTask task, int state)
        {

            String blobId = task.InputContext[BinaryConstants.BLOB_ID].ToString();
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager updateBinaryMetadata] update for task " + task + " with state " + state, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(updateBinaryMetadata), 761);
            // NULL_FILE_PATH stands in whenever the task has not placed a path in its output
            // context.
            String filePath = BinaryConstants.NULL_FILE_PATH;
            if (task.OutputContext.ContainsKey(BinaryConstants.FILE_PATH))
            {
                filePath = task.OutputContext[BinaryConstants.FILE_PATH].ToString();
            }

            var sourceDB = task.InputContext[BinaryConstants.SOURCE_DB].ToString();
            long size = 0;
            // The (int) cast unboxes, so the output value must be a boxed int; any other boxed
            // type throws InvalidCastException. The int is then widened to long.
            if (task.OutputContext.ContainsKey(BinaryConstants.TOTAL_FILE_SIZE))
                size = (int)task.OutputContext[BinaryConstants.TOTAL_FILE_SIZE];
            Dictionary<String, String> metadata = new Dictionary<string, string>();
            metadata.Add("state", state.ToString());
            metadata.Add("localPath", filePath);
            metadata.Add("size", size.ToString());
            // The state is written as its number in text form, for example state 5 becomes "5".
            int rowsAffected = DownloadTaskUtil.updateBinaryMetadata(sourceDB, blobId, metadata);
            if (rowsAffected == 1)
            {
                BinaryLogger.getSharedInstance.LogDebug("State of the task with blob id " + blobId + "updated to state " + BinaryConstants.states[state], "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(updateBinaryMetadata), 783);
            }
            return rowsAffected;
        }

        /// <summary>
        /// Handles an Ended or Errored task by writing FILE_AVAILABLE or DOWNLOAD_FAILED to the
        /// metadata, then reporting to the handler stored by startDownload or resumeDownload. If
        /// the metadata write throws BinaryDataException, the handler gets failure with
        /// NULL_FILE_PATH and the task's own outcome is not reported.
        /// </summary>
        private void postProcess(DownloadTask task, bool isTaskSuccessful)
        {
            String blobId = task.getInputContext()[BinaryConstants.BLOB_ID].ToString();
            BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager postProcess] task.. " + task + " with blobId " + blobId, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(postProcess), 798);
            int blobState = isTaskSuccessful ? BinaryConstants.FILE_AVAILABLE : BinaryConstants.DOWNLOAD_FAILED;
            BinaryDataHandler.onDownloadComplete downloadCompleteHandler = null;
            downloadCompleteHandlers.TryGetValue(blobId, out downloadCompleteHandler);
            // The handler is removed before anything can fail, so each start receives at most one
            // completion call.
            downloadCompleteHandlers.Remove(blobId);
            lock (_syncObj)
            {
                finishedQueue.Remove(task);
            }
            try
            {
                updateBinaryMetadata(task, blobState);
            }
            catch (BinaryDataException bde)
            {
                Dictionary<String, Object> errorContext = getErrorContextFromException(bde);
                if (downloadCompleteHandler != null)
                {
                    downloadCompleteHandler.Invoke(blobId, false, BinaryConstants.NULL_FILE_PATH, errorContext);
                }
                return;
            }

            if (downloadCompleteHandler != null)
            {
                // Success is reported only when the task recorded no exceptions, and FILE_PATH
                // must then be in the output context. A task with exceptions is reported as failed
                // with a null path, its first exception turned into the errorCode and errorMessage
                // shape.
                if (((List<System.Exception>)task.ErrorContext["ErrorContext"]).Count == 0)
                {
                    BinaryLogger.getSharedInstance.LogTrace("[BinaryDataManager postProcess] outputContext for download " + task.OutputContext, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(postProcess), 827);
                    String filePath = task.OutputContext[BinaryConstants.FILE_PATH].ToString();
                    downloadCompleteHandler.Invoke(blobId, true, filePath, null);
                }
                else
                {
                    Dictionary<String, Object> errorContext = ProcessErrorContext(task.ErrorContext, blobId);
                    downloadCompleteHandler.Invoke(blobId, false, null, errorContext);
                }
            }
        }

        /// <summary>
        /// Reduces the task's exception list to one error context, taking errorCode and
        /// errorMessage from its first exception cast to BinaryDataException. Without an
        /// "ErrorContext" entry the result is the generic binary error. The catch covers every
        /// other failure, so the caller always receives a two-key context.
        /// </summary>
        private Dictionary<string, object> ProcessErrorContext(ReadOnlyDictionary<string, object> errorContext, String blobId)
        {
            BinaryLogger.getSharedInstance.LogTrace("Processing task error context to extract binary data exception", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(ProcessErrorContext), 847);
            Dictionary<string, object> errordictionary = new Dictionary<string, object>();
            try
            {
                if (errorContext.ContainsKey("ErrorContext"))
                {
                    List<System.Exception> errorContextCopy = ((List<System.Exception>)errorContext["ErrorContext"]);

                    // An empty list gives null, which throws in getErrorContextFromException, and
                    // a first item of another exception type fails the cast; both reach the catch,
                    // which returns the generic error.
                    errordictionary = getErrorContextFromException((BinaryDataException)errorContextCopy.FirstOrDefault());
                    if (errordictionary == null)
                    {
                        BinaryLogger.getSharedInstance.LogWarning("task error context list is empty, giving out generic exception", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(ProcessErrorContext), 857);
                        errordictionary = getGenericBinaryException(blobId);
                    }
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogWarning("Binary data exception not found in task error context, giving out generic exception", "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(ProcessErrorContext), 863);
                    errordictionary = getGenericBinaryException(blobId);
                }
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogError("Caught Exception while processing task error context : " + e.StackTrace, "D:\\jenkinsSDK\\workspace\\mBaaS-Windows-Native-Binary\\mbaas_sdk_windows\\BinaryDataManager\\BinaryDataManager\\Manager\\BinaryDataManager.cs", nameof(ProcessErrorContext), 868);
                errordictionary = getGenericBinaryException(blobId);
            }
            return errordictionary;
        }

        /// <summary>
        /// The exception is only built, never thrown, so that getErrorContextFromException turns
        /// CODE_GENERIC_BINARY_EXCEPTION and the blob id into the usual two-key shape.
        /// </summary>
        private Dictionary<string, object> getGenericBinaryException(String blobId)
        {
            BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_GENERIC_BINARY_EXCEPTION, BinaryErrorConstants.MSG_BINARY_GENERIC_EXCEPTION, blobId);
            return getErrorContextFromException(binaryDataException);
        }
    }
}
