/*
 * Drives the upload of a sync object's changes as a series of batches. It reruns the wrapped
 * upload task once per batch until the output reports no more records, a later batch comes back
 * empty, or a fatal network error ends the loop. After each run, ShouldIterate gathers that
 * batch's sync errors from the looping container's output context. Before the next run, the batch
 * number in the batch parameters is bumped. Sync errors from every batch build up in one list,
 * which is published as "uploadErrors" once looping stops, and TreatErrorAsSuccess reads the
 * isCompleteFailure flag that ShouldIterate keeps up to date.
 */
#pragma warning disable 1591

namespace OfflineObjects.Tasks
{
    internal class KSBatchUploaderTask : TaskFramework.Core.AbstractLoopingTask
    {
        #region private properties
        /// <summary>
        /// Set once any batch reports sync errors and never cleared, so it stays true for all later
        /// batches of this loop and changes the outcome of IsBatchFailedWithFatalError.
        /// </summary>
        bool doSyncErrorsExist = false;
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> uploadSyncErrors = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
        /// <summary>
        /// Starts true, so a loop that never reaches an Ended batch counts as a full failure; an
        /// Ended batch clears it and a fatal error sets it again. For example, batch 1 Ended
        /// followed by batch 2 Errored without a fatal cause leaves it false, so the error is
        /// treated as success.
        /// </summary>
        bool isCompleteFailure = true;
        #endregion

        #region initializers

        public KSBatchUploaderTask(TaskFramework.Core.KSTask syncUploadTask) : base(syncUploadTask)
        {
        }

        #endregion

        #region overridden methods

        protected override bool ShouldIterate(TaskFramework.Constants.TaskState state)
        {
            bool shouldIterate = false;
            // Both the base check and the batch validity check must pass; otherwise shouldIterate
            // stays false and the loop stops with the errors gathered so far.
            if (base.ShouldIterate(state) && IsValidBatch())
            {
                AccumulateUploadBatchSyncErrors();
                if (doSyncErrorsExist) OfflineObjects.Logger.KSSyncLogger.Instance.LogDebug("Ignoring SyncErrors in current batch");
                if (outputContext.ContainsKey("hasMoreRecords"))
                {
                    // When the key is missing, the default false is kept, so a batch is the last
                    // one unless the output says more records exist.
                    shouldIterate = (bool)outputContext["hasMoreRecords"];
                }
                if (state == TaskFramework.Constants.TaskState.Ended)
                    isCompleteFailure = false;
                else if (state == TaskFramework.Constants.TaskState.Errored && IsBatchFailedWithFatalError())
                {
                    // A fatal error overrides a true hasMoreRecords read just above.
                    shouldIterate = false;
                    isCompleteFailure = true;
                    OfflineObjects.Logger.KSSyncLogger.Instance.LogDebug("Error in the current batch, aborting the sync");
                }
            }
            if (!shouldIterate)
            {
                // Published only on the final pass, so the list holds the errors of every batch
                // that ran.
                outputContext.Add("uploadErrors", uploadSyncErrors);
            }
            return shouldIterate;
        }

        protected override void TransformInputContextForNextIteration()
        {
            object o;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(outputContext, "uploadBatchParams", out o))
            {
                OfflineObjects.RequestResponseMetadata.KSUploadBatchParams uploadBatchParams = o as OfflineObjects.RequestResponseMetadata.KSUploadBatchParams;
                // The params object read from the output is incremented and stored back into
                // InputContext, so the next run of the wrapped task sees batch N+1.
                uploadBatchParams.UploadBatchNumber = uploadBatchParams.UploadBatchNumber + 1;
                SDKCommons.CommonUtility.DictionaryUtility.AddOrUpdateDictionary(InputContext, "uploadBatchParams", uploadBatchParams);
            }
            else
            {
                OfflineObjects.Logger.KSSyncLogger.Instance.LogWarning("The key UploadBatchParams not found in the output context for KSBatchUploadertask");
            }
        }

        protected override bool TreatErrorAsSuccess()
        {
            // An errored loop is reported as success when some batch ended normally and no fatal
            // error came after it.
            return !isCompleteFailure;
        }


        #endregion

        #region private helper methods

        void AccumulateUploadBatchSyncErrors()
        {
            if (loopingContainerTask.OutputContext.ContainsKey("uploadBatchErrors"))
            {
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> uploadBatchSyncErrors = loopingContainerTask.OutputContext["uploadBatchErrors"] as System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;
                if (uploadBatchSyncErrors != null && uploadBatchSyncErrors.Count > 0)
                {
                    doSyncErrorsExist = true;
                    uploadSyncErrors.AddRange(uploadBatchSyncErrors);
                }
            }
        }
        bool IsValidBatch()
        {
            object o;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(outputContext, "uploadStats", out o))
            {
                OfflineObjects.Stats.KSSyncBatch uploadStat = o as OfflineObjects.Stats.KSSyncBatch;
                // The first batch is valid even with zero records, so its errors and output are
                // still processed; any later batch with zero records ends the loop. Missing stats
                // also give false.
                return uploadStat.BatchNumber == 1 || uploadStat.NumberOfRecords != 0;
            }
            return false;
        }
        bool IsBatchFailedWithFatalError()
        {
            // Only a NetworkException as the first recorded error can make the batch fatal; other
            // error types, a missing entry or an empty list give false.
            bool isFailureBatchErrorFatal = false;
            if (loopingContainerTask.ErrorContext.ContainsKey("ErrorContext"))
            {
                System.Collections.Generic.List<System.Exception> errors = loopingContainerTask.ErrorContext["ErrorContext"] as System.Collections.Generic.List<System.Exception>;
                //Fail the batch only if the Batch API failure is the first error
                if (errors != null && errors.Count > 0 && errors[0] is SDKCommons.Exceptions.NetworkException)
                {
                    SDKCommons.Exceptions.NetworkException networkException = (SDKCommons.Exceptions.NetworkException)errors[0];
                    //If there are syncErrors in the response and if the error is of type session ID mismatch, we continue the Loop
                    if (doSyncErrorsExist && networkException.ErrorCode == OfflineObjects.Constants.KSSyncErrorCodes.NWInvalidOpstatusFromServer)
                        isFailureBatchErrorFatal = false;
                    else
                        isFailureBatchErrorFatal = true;
                }
            }
            return isFailureBatchErrorFatal;
        }
        #endregion
    }
}
