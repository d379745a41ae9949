using BinaryDataManager.Constants;
using BinaryDataManager.Exception;
using BinaryDataManager.Misc;
using BinaryDataManager.Util;
using CollectionUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using TaskFramework.Constants;
using TaskFramework.Core;

namespace BinaryDataManager.BinaryTask
{
    /// <summary>
    /// Writer half of a download: receives chunks from a NetworkTask through TaskEventReceived and
    /// appends them to the file at FILE_PATH on a background task until an empty chunk arrives.
    /// </summary>
    public class DataPersistentTask : KSTask
    {
        /// <summary>
        /// Producer is TaskEventReceived, consumer is WriteInputChunks. An empty buffer in this
        /// queue is the end-of-input marker, not data.
        /// </summary>
        private BlockingCollection<Chunk> queue;
        private int totalFileSize;
        private FileHandler fileHandler;
        string filePath;
        string blobId;
        /// <summary>
        /// Counts every byte queued, including chunks that are never written if the writer stops
        /// early on an error.
        /// </summary>
        int totalBytesDownloaded;
        public DataPersistentTask(string name) : base(name)
        {
            queue = new BlockingCollection<Chunk>();
            totalFileSize = 0;
        }

        public override void Execute()
        {
            unpackInputContext();
        }

        private void unpackInputContext()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DataPersistentTask - unpackInputContext] Unpacking the input context..");
            // Copies the input context so later changes to InputContext do not affect the values
            // read here. Both keys must be present or the indexer throws KeyNotFoundException.
            Dictionary<string, object> context = new Dictionary<string, object>(InputContext);
            blobId = (string)context[BinaryConstants.BLOB_ID];
            filePath = (string)context[BinaryConstants.FILE_PATH];
            fileHandler = new FileHandler(filePath);
            DataPersister();
        }

        private Task DataPersister()
        {
            // The returned task is not awaited by the caller, so Execute returns while writing
            // continues in the background.
            return Task.Run(() => { WriteInputChunks(); });
        }

        /**
            * Writes the incoming chunks to the file
            * Wait until there is atleast one chunk in the queue , if queue is empty.
            * Iterate through the queue till it is empty once we have an input chunk.
            * if input is not available because of Empty chunk("EOF"), end the task.
            */
        public async void WriteInputChunks()
        {
            BinaryLogger.getSharedInstance.LogTrace(" write into file as long as NetworkTask gives input chunks.");
            try
            {
                bool endOfInput = false;
                while (true)
                {
                    if (endOfInput && queue.Count == 0)
                    {
                        break;
                    }
                    Chunk dataChunk = queue.Take();
                    if (!isInputAvailable(dataChunk))
                    {
                        // An empty chunk only ends the loop when nothing is queued behind it. For
                        // example, a pause marker followed by data that was already queued lets
                        // that data still be written, and the loop ends once it is.
                        if (queue.Count != 0)
                        {
                            endOfInput = true;
                            continue;
                        }
                        break;
                    }
                    fileHandler.SetDataToBeWritten(dataChunk);
                    try
                    {
                        // One IO failure raises an error and stops the loop, so later queued
                        // chunks are never written and endTask is not reached.
                        await fileHandler.WriteToTheFile(true);
                    }
                    catch (System.IO.IOException ioException)
                    {
                        BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_FILE_OPERATION_FAILED, BinaryErrorConstants.MSG_FILE_OPERATION_FAILED + "due to" + ioException.Message
                            , ioException, blobId);
                        RaiseError(binaryDataException);
                        return;
                    }
                }
                BinaryLogger.getSharedInstance.LogTrace("[DataPersisterThread run] isInputAvailable encountered empty chunk! End the download for " + blobId);
                endTask();
                // Checked after endTask, which leaves the state alone when CANCELED, so the
                // partial file is deleted only on cancellation.
                if (State == TaskState.Cancelled)
                {
                    clearFileContents();
                }
            }
            catch (System.Exception exception)
            {
                BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_DOWNLOAD_OPERATION_INTERRUPTED, BinaryErrorConstants.MSG_DOWNLOAD_OPERATION_INTERRUPTED + "due to" + exception.Message, exception, blobId);
                RaiseError(binaryDataException);
            }
        }

        private Chunk getEmptyChunk()
        {
            // Zero-length buffer with offsets 0 and 0. isInputAvailable treats any zero-length
            // buffer as this marker.
            return new Chunk(BinaryConstants.EMPTY_BUFFER, 0, 0);
        }

        /**
         * This method receives the input chunk from the networktask
         * @param taskEvent     event carrying the output context of the networktask
         * 
         * if the network task is paused, get that from the previous state of the task from the ontaskchanged
         * if network task is resumed pause==>resume state. be in a running state
         * 
         * If the downloaded byte size == total file size (meaning downloading is completed). Add an empty chunk to queue. so that we can safely close the stream.
         */
        public override void TaskEventReceived(TaskEvent taskEvent)
        {
            /**
             * @params
             *    this ==> Listener = dataPersistentTask
             *    networkTask ==> subscriber
             *    taskEvent ==> contains output context of the networkTask.
             */
            if (taskEvent == null)
            {
                return;
            }

            // Only events from a NetworkTask are handled. Events from any other source are
            // ignored.
            KSTask eventSourceTask = taskEvent.EventSourceTask;
            if (eventSourceTask is NetworkTask)
            {
                // RUNNING to RUNNING means the NetworkTask published new output (a chunk), not a
                // state change.
                if (isContextChangedEvent(taskEvent))
                {
                    Chunk dataChunk;
                    if (taskEvent.OutputContext.ContainsKey("DataChunk"))
                    {
                        dataChunk = (Chunk)taskEvent.OutputContext["DataChunk"];
                    }
                    else
                    {
                        // A running event without "DataChunk" queues an end marker, which ends
                        // writing once the queue drains.
                        dataChunk = getEmptyChunk();
                    }
                    queue.Add(dataChunk);
                    // Adds the buffer length of the chunk just queued, so an empty marker adds 0.
                    totalBytesDownloaded += dataChunk.getChunkBuffer().Length;
                    BinaryLogger.getSharedInstance.LogDebug("[DataPersistentTask - taskEventReceived] Added chunk with offset " + dataChunk.getOffset() + " to the queue..");

                    /**
                     * If the total number of downloaded bytes equals the file size add an empty chunk to the queue for closing the output stream .
                     */
                    if (taskEvent.OutputContext.ContainsKey(BinaryConstants.TOTAL_FILE_SIZE))
                    {
                        // Read again on each event. A missing key resets it to 0, which then
                        // matches a chunk whose end byte is 0.
                        totalFileSize = (int)taskEvent.OutputContext[BinaryConstants.TOTAL_FILE_SIZE];
                    }
                    else
                    {
                        totalFileSize = 0;
                    }
                    bool context;
                    if (taskEvent.OutputContext.ContainsKey("IsDownloadComplete"))
                    {
                        context = (bool)taskEvent.OutputContext["IsDownloadComplete"];
                    }
                    else
                    {
                        context = false;
                    }
                    

                    // Either condition queues an extra end marker after the last chunk. For
                    // example, with a file size of 1000, the chunk ending at byte 1000 triggers
                    // it.
                    if (totalFileSize == dataChunk.getEndByte() || context == true)
                    {
                        BinaryLogger.getSharedInstance.LogTrace("[DataPersistentTask - taskEventReceived] Total file size is downloaded or recevied downloadComplete flag.");

                        queue.Add(getEmptyChunk());
                    }

                }
                else
                {
                    BinaryLogger.getSharedInstance.LogDebug("[DataPersistentTask - taskEventReceived] state received from network task " + taskEvent.CurrentTaskState);
                    switch (taskEvent.CurrentTaskState)
                    {
                        case TaskState.Paused:
                            queue.Add(getEmptyChunk());
                            break;
                        case TaskState.Ended:
                            // The event of the last chunk queues the end marker; this event may
                            // arrive before it, so it queues none.
                            break;
                        case TaskState.Cancelled:
                            // The end marker stops the writer, which then deletes the partial file.
                            State = TaskState.Cancelled;
                            queue.Add(getEmptyChunk());
                            break;
                        case TaskState.Errored:
                            // The NetworkTask's error context is copied into this task before the
                            // marker is queued, so it is there when the writer stops on it.
                            Dictionary<string, object> context = new Dictionary<string, object>(taskEvent.ErrorContext);
                            errorContext = context;
                            queue.Add(getEmptyChunk());
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        private bool isContextChangedEvent(TaskEvent taskEvent)
        {
            return (taskEvent.PreviousTaskState == TaskState.Started) && (taskEvent.CurrentTaskState == TaskState.Started);
        }

        /**
         * if dataChunk is an empty chunk ("EOF") , then input is no more available.
         */
        private bool isInputAvailable(Chunk dataChunk)
        {
            if (dataChunk.getChunkBuffer().Length == 0)
            {
                return false;
            }
            return true;
        }

        /**
         * Input is no longer available. Download complete. So clean up resources and end the dataPersistentTask
         * 
         * while we are ending the task, preserve the metrics aka output context information.
         */
        private void endTask()
        {
            BinaryLogger.getSharedInstance.LogTrace("[DataPersistentTask - endTask] Input is no longer available.. Ending dataPersistentTask for blobId " + blobId);
            // ERRORED or CANCELED leaves the state and metrics untouched. The cancel path reports
            // completion through clearFileContents instead.
            if (State != TaskState.Errored && State != TaskState.Cancelled)
            {
                /**
                     *Preserve the output context for metrics
                     *   filePath, totalBytesDownloaded, totalFileSize, blobId
                     */
                outputContext.AddOrUpdateDictionary<string, object>(BinaryConstants.FILE_PATH, filePath);
                outputContext.AddOrUpdateDictionary<string, object>(BinaryConstants.BLOB_ID, blobId);
                outputContext.AddOrUpdateDictionary<string, object>(BinaryConstants.TOTAL_BYTES_DOWNLOADED, totalBytesDownloaded);
                outputContext.AddOrUpdateDictionary<string, object>(BinaryConstants.TOTAL_FILE_SIZE, totalFileSize);
                State = TaskState.Ended;
            }
            else
            {
                BinaryLogger.getSharedInstance.LogWarning("[DataPersistentTask - endTask] received Errored task state. Need not End it again! " + blobId);
            }
        }

        private void clearFileContents()
        {
            try
            {
                fileHandler.DeleteFile();
                /**
                 *Preserve the output context for metrics
                 *  blobId
                 */
                outputContext.AddOrUpdateDictionary<string, object>(BinaryConstants.BLOB_ID, blobId);
                // Cancellation that succeeds in deleting the file is reported as ENDED with only
                // BLOB_ID in the output.
                State = TaskState.Ended;
            }
            catch (System.Exception exception)
            {
                BinaryDataException binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_FILE_OPERATION_FAILED,
                    string.Format("{0} due to {1}", BinaryErrorConstants.MSG_FILE_OPERATION_FAILED, exception.Message), exception,  blobId);
                // Any failure while deleting, or while setting the ENDED state, becomes a
                // file-operation error.
                RaiseError(binaryDataException);
            }
        }
    }
}
