/*
 * Holds the results of a download: summary counts, a paging flag, the sync context and status
 * codes for the whole response, plus per-object metadata kept in a dictionary keyed by object
 * name. A caller fills the whole-response fields key by key through SetValueForKey and reads them
 * back through the read-only overrides of IDownloadResponseMetadata. Per-object entries are stored
 * with SetDownloadResponseMetadata and fetched with DownloadResponseMetadataFor. A later
 * SetValueForKey call for the same key overwrites what the earlier one wrote.
 */
using OfflineObjects.Constants;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Metadata;
using OfflineObjects.Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using SDKCommons.CommonUtility;

namespace OfflineObjects.RequestResponseMetadata
{
    internal class KSDownloadResponseMetadata : IDownloadResponseMetadata
    {
        /// <summary>
        /// Per-object metadata keyed by object name, filled only through
        /// SetDownloadResponseMetadata.
        /// </summary>
        Dictionary<string, KSObjectDownloadResponseMetadata> ObjectLevelDownloadResponseMetadata;
        private bool hasMoreRecords;
        private int totalRecords;
        private int recordCount;
        private int createdRecords;
        private int updatedRecords;
        private int partialUpdatedRecords;
        private int deletedRecords;
        //opstatus
        private int opStatus;

        internal override bool HasMoreRecords => hasMoreRecords;

        internal override string BatchId
        {
            get;
        }

        internal override string NextBatchId
        {
            get;
        }

        internal override int TotalRecords => totalRecords ;

        internal override int RecordCount => recordCount;

        internal override int CreatedRecords => createdRecords;

        internal override int UpdatedRecords => updatedRecords;

        internal override int PartiallyUpdatedRecords => partialUpdatedRecords;

        internal override int DeletedRecords => deletedRecords;

        private KSSyncContext syncContext = null;
        internal override KSSyncContext SyncContext => syncContext;

        internal override KSSyncConflictResolutionPolicy ConflictResolutionPolicy
        {
            get;
        }

        internal override int  OpStatus => opStatus;

        private int httpStatusCode;
        internal override int HTTPStatusCode => httpStatusCode;

        internal override int ErrorCode
        {
            get;
        }

        internal override string ErrorMessage
        {
            get;
        }
                
        internal KSDownloadResponseMetadata()
        {
            ObjectLevelDownloadResponseMetadata = new Dictionary<string, KSObjectDownloadResponseMetadata>(KSConstants.CollectionDefaultCapacity);
        }

        public void SetDownloadResponseMetadata(KSObjectDownloadResponseMetadata objectDownloadResponseMetadata, string objectName)
        {
            ObjectLevelDownloadResponseMetadata.AddOrUpdateDictionary(objectName, objectDownloadResponseMetadata);
        }

        public KSObjectDownloadResponseMetadata DownloadResponseMetadataFor(string objectName)
        {
            return ObjectLevelDownloadResponseMetadata.GetValueForKey(objectName);
        }

        public void SetValueForKey(string key, object value)
        {
            // A null value is ignored for every key, so the field keeps its earlier value or its
            // default.
            if (value == null)
                return;
            switch (key)
            {
                case "hasMoreRecords":
                    // Convert.ToBoolean accepts a bool or text such as "true" or "False", which
                    // matters because the response types carry this flag as a string.
                    hasMoreRecords = Convert.ToBoolean(value);
                    break;                
                case "deltacontext":
                    // The as-cast leaves the sync context null when the value is not a
                    // KSSyncContext.
                    syncContext = value as KSSyncContext;
                    break;
                case "httpStatusCode":
                    httpStatusCode = Convert.ToInt32(value);
                    break;
                case "opstatus":
                    opStatus = Convert.ToInt32(value);
                    break;
                case "metadata":
                    // Only the record, updated and deleted counts come from the typed metadata,
                    // which has no other count fields; total, created and partially updated counts
                    // are reset to 0, so recordCount 10, updatedRecords 4, deletedRecords 1 gives
                    // RecordCount 10, UpdatedRecords 4, DeletedRecords 1 and TotalRecords 0.
                    KSMetadataInDownloadResponse metadataValue = value as KSMetadataInDownloadResponse;
                    totalRecords = 0;
                    recordCount = metadataValue.RecordCount;
                    createdRecords = 0;
                    updatedRecords = metadataValue.UpdatedRecords;
                    partialUpdatedRecords = 0;
                    deletedRecords = metadataValue.DeletedRecords;
                    break;
                default:
                    // Unknown keys are ignored.
                    return;
            }
        }         
    }
}
