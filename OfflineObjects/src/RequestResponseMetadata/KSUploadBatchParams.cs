/*
 * Carries the state of one upload batch that the request and payload builders share and update as
 * records are placed. Batch size and free slots stay 0 until a caller sets them, and the last
 * replay sequence number of the whole upload is read once, at construction.
 */
using OfflineObjects.Constants;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Utils;

namespace OfflineObjects.RequestResponseMetadata
{
    class KSUploadBatchParams
    {
        public KSUploadBatchParams(ISyncableObject obj)
        {
            LastRSNOfUploadPayload = KSCommonUtils.GetLastReplaySequenceNumberOfObjectService(obj.ObjectServiceName);
        }

        public int LastRSNOfPreviousBatch { get; set; } = KSConstants.DefaultRSNOfPreviousBatch;

        public int UploadBatchNumber { get; set; } = KSConstants.DefaultBatchNumber;

        public int LastRSNOfUploadPayload { get; set; }

        public int UploadBatchSize { get; set; }

        public int NumberOfFreeSlotsInCurrentBatch { get; set; }

        public KSHierarchyContext HierarchyContext { get; set; } = new KSHierarchyContext();
    }
}
