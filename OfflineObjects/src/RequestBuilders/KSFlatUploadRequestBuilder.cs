/*
 * Gathers every pending record of a flat syncable object into one list and builds a single upload
 * request from it. The constructor does all the reading: it asks the syncable object for the
 * objects to upload, copies their records into one list and, when that list is not empty, reorders
 * it by replay sequence number. The other two members only read the list the constructor filled.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Interfaces.PayloadBuilders;
using OfflineObjects.Logger;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Stats;
using OfflineObjects.Utils;

namespace OfflineObjects.RequestBuilders
{
    class KSFlatUploadRequestBuilder : IUploadRequestBuilder
    {

        private KSSyncBatch uploadStats;
        private List<KSSDKObject> objectsToUpload;
        private List<KSSDKObjectRecord> recordsToUpload;


        public KSFlatUploadRequestBuilder(ISyncableObject syncableObject, KSSyncBatch uploadStats, KSUploadBatchParams batchParams)
        {
            this.uploadStats = uploadStats;
            if (null != syncableObject)
                PopulateObjectsAndRecordsToUploadFromSyncableObject(syncableObject, batchParams);
        }

        private void PopulateObjectsAndRecordsToUploadFromSyncableObject(ISyncableObject syncableObject, KSUploadBatchParams batchParams)
        {
            // Starts with the configured default capacity; it is the only list the request is
            // built from.
            recordsToUpload = new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity);

            objectsToUpload = syncableObject.ObjectsToUpload(uploadStats, batchParams);
            KSSyncLogger.Instance.LogInfo($"Creating payload to upload OBJECT {syncableObject.FullyQualifiedName} with RECORDS {recordsToUpload.Count}");
            foreach (KSSDKObject syncableObj in objectsToUpload)
                recordsToUpload.AddRange(syncableObj.Records);

            // An empty list is kept as is and skips sorting; AreThereRecordsToUpload then reports
            // false.
            if (0 == recordsToUpload.Count)
            {
                KSSyncLogger.Instance.LogInfo("No pending changes found to upload in object: " + syncableObject.FullyQualifiedName);
                return;
            }

            //Going to Sort the records so that replay sequence numbers inserted in ascending order at the server.
            recordsToUpload = KSSortingUtils.SortKSSDKRecordsByReplaySequenceNumber(recordsToUpload);
        }

        public bool AreThereRecordsToUpload()
        {
            return recordsToUpload.Count > 0;
        }


        /// <summary>
        /// Builds the payload from the sorted records with default request metadata, so the session
        /// ID and checksum are empty and the abort flag is false.
        /// </summary>
        public JObject GetUploadRequestJson()
        {
            return KSRequestResponseUtils.BuildUploadPayloadFromObjects(recordsToUpload, new KSUploadRequestMetadata());
        }
    }
}
