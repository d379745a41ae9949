/*
 * Collects the pending rows of one flat object from its history table and turns them into JSON
 * records for an upload payload. The allowed operations in the object's metadata choose which
 * record actions the query reads, and the shared batch parameters shape the query. Records whose
 * replay sequence number is already marked in the shared lookup are left out, so a record already
 * placed in the payload is not added again. A running count of the produced records is kept across
 * calls for the caller's stats.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.MetadataParser.Constants;
using OfflineObjects.ObjectModel;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;

namespace OfflineObjects.RequestBuilders
{
    class KSFlatUploadPayloadBuilder
    {
        /// <summary>
        /// Shared with the other builders of the same upload; both the query and the skip lookup
        /// read from it, so changes made elsewhere during the batch affect later calls here.
        /// </summary>
        private KSUploadBatchParams uploadBatchParams;

        /// <summary>
        /// Accumulates over every call on this instance and is never reset here, so one builder
        /// reused across namespaces reports their combined total.
        /// </summary>
        internal int NumberOfRecordsToUpload { get; private set; }

        internal KSFlatUploadPayloadBuilder(KSUploadBatchParams uploadBatchParams)
        {
            this.uploadBatchParams = uploadBatchParams;
        }

        internal JArray GetFlatPayloadToUploadForObject(KSSDKObject sdkObject)
        {
            // Read records for this Object and add to the flat array of records
            var payloadRecordsJson = new JArray();

            KSOperations operations = sdkObject.Metadata.Operations;
            if (operations != null)
            {
                var operationTypes = operations.GetAllowedOperations();
                List<KSSDKObjectRecordAction> recordActions = new List<KSSDKObjectRecordAction>();
                // Every allowed operation except Get maps by name, ignoring case, to a record
                // action; a name with no matching action makes Enum.Parse throw.
                foreach (KSObjectOperationType opType in operationTypes)
                    if (opType != KSObjectOperationType.Get)
                        recordActions.Add((KSSDKObjectRecordAction)Enum.Parse(typeof(KSSDKObjectRecordAction), opType.ToString(), true));
                // Added whatever operations the metadata allows, so records with this action are
                // always part of the query.
                recordActions.Add(KSSDKObjectRecordAction.dontTrackIntermediateUpdates);

                var query = KSQueryGenerator.GetQueryForReadingRecordsFromHistoryTableForFlatObject(sdkObject, recordActions, uploadBatchParams);
                List<KSSDKObjectRecord> recordsForUpload = KSSyncDatabaseHelper.GetRecordsForQueryToUpload(query, sdkObject);

                foreach (KSSDKObjectRecord record in recordsForUpload)
                {
                    long replaySequenceNumber = long.MinValue;
                    DictionaryUtility.TryGetValue(record.Data, "replaysequencenumber", out replaySequenceNumber);

                    Dictionary<int, bool> replayDict = uploadBatchParams.HierarchyContext.ReplaySequenceLookupDictionary;
                    bool isChecked = false;
                    // The lookup is keyed by int, so the long read from the record is narrowed
                    // before the check.
                    DictionaryUtility.TryGetValue(replayDict, (int)replaySequenceNumber, out isChecked);
                    if (isChecked)
                        // This record is already added to the payload so we can skip it
                        KSSyncLogger.Instance.LogDebug($"This record was already added in the payload so skipping the processing of such records");
                    else
                    {
                        // Set before conversion so ConvertSDKObjectRecordToJson gets the record
                        // with its owning object attached.
                        record.ParentObject = sdkObject;
                        JObject payloadRecordJson = KSRequestResponseUtils.ConvertSDKObjectRecordToJson(record);
                        payloadRecordsJson.Add(payloadRecordJson);
                    }
                }

            }
            else
                KSSyncLogger.Instance.LogWarning($"No operations are defined for this object : {sdkObject.Name}");

            // Also runs when no operations are defined, adding zero in that case.
            NumberOfRecordsToUpload += payloadRecordsJson.Count;

            return payloadRecordsJson;
        }
    }
}
