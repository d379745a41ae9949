/*
 * Builds an upload request for an object service whose namespaces may hold hierarchical and flat
 * objects, filling one batch at a time. For each namespace the hierarchical objects are added
 * first, in the order the metadata lists them; then every remaining object is read flat, and the
 * flat records are cut to the free slots left in the batch. Both payload builders and this class
 * share one KSUploadBatchParams, whose hierarchy context records which replay sequence numbers are
 * already in the payload, which records are still pending and how many passes have run. While
 * records stay pending the pass count rises, and past a fixed maximum the build fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Interfaces.PayloadBuilders;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.ObjectModel;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Stats;
using OfflineObjects.Utils;
using SDKCommons.CommonUtility;

namespace OfflineObjects.RequestBuilders
{
    class KSHierarchicalRequestBuilder : IUploadRequestBuilder
    {
        private ISyncableObject syncableObject;
        private KSSyncBatch uploadStats;
        /// <summary>
        /// Changed during building: the free slots, the last row ID placed in the batch and the
        /// hierarchy context all change as records are added.
        /// </summary>
        private KSUploadBatchParams uploadBatchParams;


        internal KSHierarchicalRequestBuilder(ISyncableObject syncableObject, KSSyncBatch uploadStats, KSUploadBatchParams uploadBatchParams)
        {
            this.syncableObject = syncableObject;
            this.uploadStats = uploadStats;
            this.uploadBatchParams = uploadBatchParams;
        }

        /// <summary>
        /// The envelope fields come from a newly made default metadata object, and the flags are
        /// written as the strings "true" or "false", not as JSON booleans.
        /// </summary>
        public JObject GetUploadRequestJson()
        {
            JObject uploadRequestJson = new JObject();
            KSUploadRequestMetadata uploadRequestMetadata = new KSUploadRequestMetadata();

            try
            {
                // Insert checksum, sessionID, flag for more records and fields : records and _metadata
                uploadRequestJson.Add("checksum", uploadRequestMetadata.Checksum);
                uploadRequestJson.Add("sessionID", uploadRequestMetadata.SessionID);
                uploadRequestJson.Add("hasMoreRecords", (uploadRequestMetadata.HasMoreRecords) ? "true" : "false");
                uploadRequestJson.Add("abortonError", (uploadRequestMetadata.ShouldAbortOnError) ? "true" : "false");
                uploadRequestJson.Add("_metadata", KSRequestResponseUtils.ConvertUploadRequestMetadataToJson(uploadRequestMetadata));

                // Added last, so records are read from the database only after the envelope fields
                // are set; any exception raised while building, including a
                // KSOfflineObjectsException from the pass limit, is caught below and rethrown as a
                // JSON parsing error.
                uploadRequestJson.Add("records", GetRecordsToUploadAsJsonArray());
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogDebug("Exception in while trying to retrive attributes from uploadRequestMetadata: " + ex.ToString());
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError, "OfflineObjectsError", $"An error occurred while parsing json: {ex.Message}", ex);
            }

            return uploadRequestJson;
        }

        /// <summary>
        /// Answers without building anything: it walks every object of every namespace and returns
        /// true at the first history table holding at least one row, counted with no where clause.
        /// </summary>
        public bool AreThereRecordsToUpload()
        {
            OrderedDictionary namespaceMetadataDict = KSMetadataUtils.GetNamespaceMetadataDictionary(syncableObject);
            if (null != namespaceMetadataDict)
            {
                foreach (DictionaryEntry namespaceData in namespaceMetadataDict)
                {
                    string namespaceName = namespaceData.Key as string;
                    KSNamespaceMetadata namespaceMetadata = namespaceData.Value as KSNamespaceMetadata;

                    KSSyncLogger.Instance.LogInfo("Started building the upload payload for the namespace: " + namespaceName);

                    foreach (DictionaryEntry objectData in namespaceMetadata.ObjectMetadataDictionary)
                    {
                        var objectMetadata = objectData.Value as KSObjectMetadata;
                        var historyTableName = KSQueryGenerator.GetTableNameforSql(objectMetadata, KSTableType.History);
                        long numberOfRecordsAvailable = KSSyncDatabaseHelper.GetNumberOfRecordsInTableByWhereClause(historyTableName, null);

                        if (0 < numberOfRecordsAvailable)
                        {
                            return true;
                        }
                    }
                }
            }
            else
            {
                // Missing namespace metadata is an error here rather than a false answer.
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupNamespaceMetadataNotFound, "OfflineObjectsError", "Namespace metadata not found for the given offline object");
            }

            return false;
        }

        /// <summary>
        /// One hierarchical and one flat builder are made per call and shared across every
        /// namespace, so their record counts add up over the whole request before being written to
        /// the batch stats.
        /// </summary>
        private JArray GetRecordsToUploadAsJsonArray()
        {
            KSSyncLogger.Instance.LogInfo("Started building the records json to upload for the object service: " + syncableObject.FullyQualifiedName);

            var payloadRecordsJson = new JArray();

            var processStartTime = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogPerf($"Starting to build hierarchical upload. Start time: {processStartTime}");

            OrderedDictionary namespaceMetadataDict = KSMetadataUtils.GetNamespaceMetadataDictionary(syncableObject);
            KSHierarchicalUploadPayloadBuilder hierarchicalUploadPayloadBuilder = new KSHierarchicalUploadPayloadBuilder(this.uploadBatchParams);
            KSFlatUploadPayloadBuilder flatPayloadBuilder = new KSFlatUploadPayloadBuilder(this.uploadBatchParams);

            if (null != namespaceMetadataDict)
            {
                foreach (DictionaryEntry namespaceData in namespaceMetadataDict)
                {
                    // A namespace key that IsLordevelUnnamed accepts is replaced by an empty name
                    // for the objects built below.
                    string namespaceName = KSMetadataUtils.IsLordevelUnnamed(namespaceData.Key.ToString()) ? string.Empty : namespaceData.Key.ToString();
                    KSNamespaceMetadata namespaceMetadata = namespaceData.Value as KSNamespaceMetadata;

                    KSSyncLogger.Instance.LogInfo("Started building the upload payload for the namespace: " + namespaceName);
                    BuildRecordsPayload(namespaceMetadata, namespaceName, hierarchicalUploadPayloadBuilder, flatPayloadBuilder, payloadRecordsJson);
                }
            }
            else
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupNamespaceMetadataNotFound, "OfflineObjectsError", "Namespace metadata not found for the given offline object");
            }

            // The sum of both builders' counts is stored, as an unsigned value, as the record
            // count of this batch.
            KSStatsUtils.SetNumberOfRecordsForGivenStats(this.uploadStats, (uint)(hierarchicalUploadPayloadBuilder.NumberOfRecordsToUpload + flatPayloadBuilder.NumberOfRecordsToUpload));

            // Record end time
            var processEndTime = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogPerf($"Finished building hierarchical upload. End time: {processEndTime} ms");
            KSSyncLogger.Instance.LogPerf($"Total time to build hierarchical upload : {processEndTime - processStartTime} ms");

            return payloadRecordsJson;
        }

        /// <summary>
        /// Runs three steps for one namespace in a fixed order: hierarchical objects, then the flat
        /// remainder, then the pending-record check. The name map is created per namespace and
        /// handed to both object steps, which is how the flat step knows which objects the
        /// hierarchy already covered.
        /// </summary>
        private void BuildRecordsPayload(KSNamespaceMetadata namespaceMetadata, string namespaceName, KSHierarchicalUploadPayloadBuilder hierarchicalUploadPayloadBuilder,
            KSFlatUploadPayloadBuilder flatUploadPayloadBuilder, JArray payloadRecordsJson)
        {
            Dictionary<string, bool> isObjectHierarchyUsed = new Dictionary<string, bool>();

            BuildRecordsPayloadForHierarchicalObjects(namespaceMetadata, namespaceName,
                hierarchicalUploadPayloadBuilder, flatUploadPayloadBuilder,
                payloadRecordsJson, isObjectHierarchyUsed);
            // A batch already full after the hierarchical step stops here, so no flat records are
            // read and the pass count is not advanced.
            if (0 == uploadBatchParams.NumberOfFreeSlotsInCurrentBatch)
            {
                return;
            }


            BuildRecordsPayloadForFlatObjects(namespaceMetadata, namespaceName,
                hierarchicalUploadPayloadBuilder, flatUploadPayloadBuilder,
                payloadRecordsJson, isObjectHierarchyUsed);
            if (uploadBatchParams.NumberOfFreeSlotsInCurrentBatch == 0)
            {
                return;
            }
            // Reached only when the batch still has room after both object steps.
            BuildJsonRecordsToUploadForPendingRecords();
        }

        private void BuildRecordsPayloadForHierarchicalObjects(KSNamespaceMetadata namespaceMetadata, string namespaceName, KSHierarchicalUploadPayloadBuilder hierarchicalUploadPayloadBuilder, KSFlatUploadPayloadBuilder flatUploadPayloadBuilder, JArray payloadRecordsJson, Dictionary<string, bool> isObjectHierarchyUsed)
        {
            // The order of this list decides the order in which the objects' records are added.
            foreach (string objectNameInHierarchy in namespaceMetadata.OrderedHierarchicalObjectNameList)
            {
                // Dictionary.Add throws if a name appears twice in the ordered list; the object is
                // marked before its records are read, so the flat step skips it even when it
                // yields no records.
                isObjectHierarchyUsed.Add(objectNameInHierarchy, true);
                var objectMetadata = namespaceMetadata.ObjectMetadataDictionary[objectNameInHierarchy] as KSObjectMetadata;
                JArray recordsJson = BuildJsonRecordsToUploadForAnObject(objectMetadata.Name, namespaceName, hierarchicalUploadPayloadBuilder, flatUploadPayloadBuilder, byHierarchy: true);

                try
                {
                    payloadRecordsJson = KSCommonUtils.MergeArrayTwoIntoArrayOne(payloadRecordsJson, recordsJson);
                }
                catch (Exception ex)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError, "OfflineObjectsError", $"An error occurred while parsing json: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Reads, in dictionary order, every object of the namespace that the hierarchical step did
        /// not mark, collects all their records into one array, and hands that array to
        /// ChunkFlatRecords so the batch limit applies across objects rather than per object.
        /// </summary>
        internal void BuildRecordsPayloadForFlatObjects(KSNamespaceMetadata namespaceMetadata, string namespaceName,
            KSHierarchicalUploadPayloadBuilder hierarchicalUploadPayloadBuilder,
            KSFlatUploadPayloadBuilder flatUploadPayloadBuilder,
            JArray payloadRecordsJson,
            Dictionary<string, bool> isObjectHierarchyUsed)
        {
            OrderedDictionary allObjectsForNamespace = namespaceMetadata.ObjectMetadataDictionary;

            JArray flatRecordsJson = new JArray(); // Array to store all flat records
            foreach (DictionaryEntry objectData in allObjectsForNamespace)
            {
                var objectMetadata = objectData.Value as KSObjectMetadata;

                object objectUsed = null;
                DictionaryUtility.TryGetValue(isObjectHierarchyUsed, objectMetadata.Name, out objectUsed);
                // A name missing from the map counts as unused, as does one stored as false.
                if (null == objectUsed || !Convert.ToBoolean(objectUsed))
                {
                    JArray recordsJson = BuildJsonRecordsToUploadForAnObject(objectMetadata.Name, namespaceName, hierarchicalUploadPayloadBuilder, flatUploadPayloadBuilder, byHierarchy: false);

                    // Add the flat records to the array
                    try
                    {
                        flatRecordsJson = KSCommonUtils.MergeArrayTwoIntoArrayOne(flatRecordsJson, recordsJson);
                    }
                    catch (Exception ex)
                    {
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError, "OfflineObjectsError", $"An error occurred while parsing json: {ex.Message}", ex);
                    }

                    isObjectHierarchyUsed.Add(objectMetadata.Name, true);
                }
            }
            ChunkFlatRecords(flatRecordsJson, payloadRecordsJson);
        }

        /// <summary>
        /// Takes records from the front of the reordered flat array until the array ends or the
        /// free slots run out. For example, with 7 flat records and 5 free slots, indices 0 to 4
        /// are taken and the last two are left out. Each taken record's _metadata rowId is marked
        /// in the replay lookup, which GetFlatPayloadToUploadForObject consults to skip records,
        /// and is removed from the pending records.
        /// </summary>
        private void ChunkFlatRecords(JArray flatJsonRecords, JArray payloadRecordsJson)
        {
            try
            {
                // Merged with an empty array only to reuse the helper's ordering by replay
                // sequence number.
                flatJsonRecords = KSRequestResponseUtils.MergeArraysAndSortRecordsByReplaySequenceNumber(flatJsonRecords, new JArray());

                int remainingSlots = uploadBatchParams.NumberOfFreeSlotsInCurrentBatch;

                JArray flatRecordsForCurrentBatch = new JArray();
                // Stays at the default when no record fits, and that default is then stored as the
                // last row ID of the batch.
                int lastRSNOfRecordAddedToCurrentBatch = KSConstants.DefaultRSNOfPreviousBatch;
                for (int recordIndex = 0; recordIndex < flatJsonRecords.Count && recordIndex < remainingSlots; recordIndex++)
                {
                    JObject sdkObjectRecord = flatJsonRecords[recordIndex] as JObject;
                    // A record without _metadata or a rowId convertible to int fails here and is
                    // rethrown below as a JSON parsing error.
                    lastRSNOfRecordAddedToCurrentBatch = sdkObjectRecord["_metadata"].Value<int>("rowId");
                    DictionaryUtility.AddOrUpdateDictionary(this.uploadBatchParams.HierarchyContext.ReplaySequenceLookupDictionary, lastRSNOfRecordAddedToCurrentBatch, true);
                    this.uploadBatchParams.HierarchyContext.PendingRecords.Remove(lastRSNOfRecordAddedToCurrentBatch);
                    flatRecordsForCurrentBatch.Insert(recordIndex, flatJsonRecords[recordIndex]);
                }
                payloadRecordsJson = KSCommonUtils.MergeArrayTwoIntoArrayOne(payloadRecordsJson, flatRecordsForCurrentBatch);
                this.uploadBatchParams.LastRSNOfPreviousBatch = lastRSNOfRecordAddedToCurrentBatch;
                // Free slots are recomputed from the payload size: with a batch size of 10 and 10
                // records in payloadRecordsJson this gives 0, and BuildRecordsPayload then returns
                // before the pending check.
                this.uploadBatchParams.NumberOfFreeSlotsInCurrentBatch = this.uploadBatchParams.UploadBatchSize - payloadRecordsJson.Count;
            }
            catch (Exception ex)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError, "OfflineObjectsError", $"An error occurred while parsing json: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Only counts passes and builds no records itself. When pending records remain, the pass
        /// count advances while it is at or below MaxPassCountForHierarchicalUploads; once it is
        /// beyond that limit, the method throws instead.
        /// </summary>
        private void BuildJsonRecordsToUploadForPendingRecords()
        {
            var passCount = this.uploadBatchParams.HierarchyContext.PassCount;
            var pendingRecords = this.uploadBatchParams.HierarchyContext.PendingRecords;
            KSSyncLogger.Instance.LogDebug($"Records skipped in run {passCount}: {pendingRecords.Count}");
            if ((pendingRecords != null) && (pendingRecords.Count > 0))
            {
                if (passCount <= KSConstants.MaxPassCountForHierarchicalUploads)
                {
                    KSSyncLogger.Instance.LogDebug("Starting pass : " + passCount);
                    this.uploadBatchParams.HierarchyContext.PassCount = passCount + 1;
                }
                else
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncHierarchicalUploadBuilderMaxPassCountReached, "OfflineObjectsError", $"{"Unable to build hierarchical upload payload for the given set of records even after maximum iterations"}: {KSConstants.MaxPassCountForHierarchicalUploads} passes");
                }
            }
        }

        /// <summary>
        /// Each object is wrapped in a new KSSDKObject and sent to exactly one builder: the flat
        /// builder when byHierarchy is false, otherwise the hierarchical builder.
        /// </summary>
        private JArray BuildJsonRecordsToUploadForAnObject(string objectName, string namespaceName, KSHierarchicalUploadPayloadBuilder hierarchicalUploadPayloadBuilder, KSFlatUploadPayloadBuilder flatUploadPayloadBuilder, bool byHierarchy)
        {
            KSSyncLogger.Instance.LogInfo("Started building the upload payload for the object: " + objectName);

            KSSDKObject sdkObject = new KSSDKObject(objectName, true, namespaceName, string.Empty);

            if (!byHierarchy)
            {
                return flatUploadPayloadBuilder.GetFlatPayloadToUploadForObject(sdkObject);
            }

            return hierarchicalUploadPayloadBuilder.PopulateGivenHierarchyWithRecords(sdkObject);
        }

    }
}
