/*
 * Runs a batched download as a looping task. After each batch it decides from that batch's outcome
 * whether to run another, and it builds the next batch's input from the previous batch's output.
 * Errors reported by each batch are gathered across iterations and handed back once the loop
 * stops.
 */
using SDKCommons.CommonUtility;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using System;
using System.Collections.Generic;
using TaskFramework.Constants;
using TaskFramework.Core;

namespace OfflineObjects.Tasks
{
    class KSBatchDownloaderTask : AbstractLoopingTask
    {
        /// <summary>
        /// Holds the error entries of each batch seen by ShouldIterate; it lives as long as the
        /// task, so it spans all iterations.
        /// </summary>
        private List<Dictionary<string, object>> downloadSyncErrors = new List<Dictionary<string, object>> ();

        public KSBatchDownloaderTask(KSTask syncDownloadTask) : base(syncDownloadTask)
        { }

        /// <summary>
        /// Stops after an errored batch and otherwise follows the batch's hasMoreRecords flag,
        /// ending the loop when the flag is absent. Errors are gathered before this decision, so
        /// the final batch's errors are included.
        /// </summary>
        protected override bool ShouldIterate(TaskState state)
        {
            var shouldIterate = false;
            if (base.ShouldIterate(state))
            {
                AccumulateDownloadBatchSyncErrors();
                if (state == TaskState.Errored)
                {
                    KSSyncLogger.Instance.LogDebug("Previous batch errored, terminating the current download batch");
                    shouldIterate = false;
                }
                else if (outputContext.ContainsKey("hasMoreRecords")) {
                    shouldIterate = (bool)outputContext["hasMoreRecords"];
                }
                if(!shouldIterate)
                {
                    // The gathered errors are published only on the pass that ends the loop.
                    outputContext.Add("downloadErrors", downloadSyncErrors);
                }
            }

            return shouldIterate;
        }

        protected override void TransformInputContextForNextIteration()
        {
            if (outputContext.ContainsKey("downloadBatchNumber"))
            {
                // Advances the batch counter; for example, an output batch number of 3 becomes 4
                // in the next batch's input.
                DictionaryUtility.AddOrUpdateDictionary<string, object>(InputContext
                    , "downloadBatchNumber"
                    , (int)(outputContext["downloadBatchNumber"]) + 1);
            }
            // The bc value from the batch output is carried into the next iteration's input; when
            // it is missing, no further request can be built and the task raises an error instead.
            if (outputContext.ContainsKey("bc"))
            {
                DictionaryUtility.AddOrUpdateDictionary<string, object>(InputContext,
                    "bc", outputContext["bc"]);

                KSSyncLogger.Instance.LogDebug((string)InputContext["bc"]);
            }
            else
            {
                RaiseError(new KSOfflineObjectsException(KSSyncErrorCodes.MetadataDownloadContextEmptyForObject, "OfflineObjectsError", "No delta context found while creating download request for the given object service"));
            }
        }

        /// <summary>
        /// Errored batches are not counted as success.
        /// </summary>
        protected override bool TreatErrorAsSuccess()
        {
            return false;
        }

        private void AccumulateDownloadBatchSyncErrors()
        {
            if (loopingContainerTask.OutputContext.ContainsKey("downloadBatchErrors") &&
                    loopingContainerTask.OutputContext["downloadBatchErrors"] is List<Dictionary<String, Object>>)
            {
                downloadSyncErrors.AddRange(loopingContainerTask.OutputContext["downloadBatchErrors"] as List<Dictionary<String, Object>>);
            }
        }
    }
}
