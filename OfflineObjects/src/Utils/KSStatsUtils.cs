/*
 * Setters that copy timing, count and flag values onto a sync batch's statistics. Each one does
 * nothing when the batch is null, so callers can pass an absent batch without checking first.
 */
using OfflineObjects.Stats;

namespace OfflineObjects.Utils
{
    internal class KSStatsUtils
    {
        /// <summary>
        /// The value is stored as given, in whatever time unit the caller measured it.
        /// </summary>
        internal static void SetRequestCreationTime(KSSyncBatch syncBatch, ulong requestCreationTime)
        {
            if (syncBatch != null)
            {
                syncBatch.RequestCreationTime = requestCreationTime;
            }
        }

        internal static void SetBatchNumberForGivenBatch(KSSyncBatch syncBatch, uint batchNumber)
        {
            if (syncBatch != null)
            {
                // No ordering or uniqueness of batch numbers is checked here.
                syncBatch.BatchNumber = batchNumber;
            }
        }

        internal static void SetNumberOfRecordsForGivenStats(KSSyncBatch syncBatch, uint numberOfRecords)
        {
            if (syncBatch != null)
            {
                syncBatch.NumberOfRecords = numberOfRecords;
            }
        }

        internal static void SetSDKObjectCreationTimeForGivenStats(KSSyncBatch syncBatch, long creationTime)
        {
            if (syncBatch != null)
            {
                // The signed time is cast to the unsigned field, and the cast does not reject
                // negatives: under C#'s default unchecked arithmetic, -1 would become
                // ulong.MaxValue.
                syncBatch.SDKObjectCreationTime = (ulong)creationTime;
            }
        }

        internal static void SetNetworkDurationTime(KSSyncBatch syncBatch, ulong networkTime)
        {
            if (syncBatch != null)
            {
                syncBatch.NetworkDurationTime = networkTime;
            }
        }

        internal static void SetResponseParsingTimeForGivenBatch(KSSyncBatch syncBatch, ulong responseParsingTime)
        {
            if (syncBatch != null)
            {
                syncBatch.ResponseParsingTime = responseParsingTime;
            }
        }

        internal static void SetDataPersistenceTimeForGivenBatch(KSSyncBatch syncBatch, ulong dataPersistenceTime)
        {
            if (syncBatch != null)
            {
                syncBatch.DataPersistenceTime = dataPersistenceTime;
            }
        }

        internal static void SetLastBatchFlagForGivenBatch(KSSyncBatch syncBatch, bool isLastBatch)
        {
            if (syncBatch != null)
            {
                // IsLastBatch is an integer flag, so true is stored as 1 and false as 0.
                if (isLastBatch)
                {
                    syncBatch.IsLastBatch = 1;
                }
                else
                {
                    syncBatch.IsLastBatch = 0;
                }
            }
        }
    }
}
