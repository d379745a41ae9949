/*
 * Holds string keys and fixed values grouped by area: sync status and types, batch sizes and query
 * parameters, progress and statistics, CRUD options, binary file fields and application sync
 * modes. The class is internal despite its name, so only this assembly sees these names. Some
 * values repeat constants held elsewhere, such as "opstatus", "errmsg" and "ASC", so a key written
 * with one constant is read back by the other.
 */
using System;

namespace OfflineObjects.Constants
{
    static class KSPublicConstants
    {
        internal const string Status = "status";
        internal const string DownloadOnly = "downloadOnly";
        internal const string UploadOnly = "uploadOnly";
        internal const string FullSync = "fullSync";
        internal const string SyncType = "syncType";
		internal const string Code = "code";
        internal const string Message = "message";
		/// <summary>
		/// ErrMsg has the same value as KSConstants.ErrMsg and KSMetadataConstants.ErrMsg. Opstatus
		/// below matches KSConstants.Opstatus and KSNetworkConstants.OpStatus.
		/// </summary>
		internal const string ErrMsg = "errmsg";
		internal const string Object = "object";
        internal const string Opstatus = "opstatus";
        internal const string Domain = "domain";
        internal const string CallStack = "callStack";
        internal const string SyncErrors = "syncErrors";

        /// <summary>
        /// PrimaryKeys and CrudOptionPrimaryKeys both hold "primaryKeys".
        /// </summary>
        internal const string PrimaryKeys = "primaryKeys";
		internal const string ObjectService = "objectService";

        internal const string UploadBatchSize = "uploadBatchSize";
        internal const string DownloadBatchSize = "downloadBatchSize";

        internal const string IsIncrementalEnabled = "incrementalSetup"; // "Incremental" is too generic a key to be public. Hence replacing it to incrementalSetup
        internal const string DeviceDBEncryptionKey = "deviceDbEncryptionKey"; // key to specify the key which will be used for database encryption
        internal const string SyncUploadQueryParams = "uploadRequestQueryParams"; // key to specify the query parameters that need to be sent with each sync upload request
        internal const string SyncDownloadQueryParams = "downloadRequestQueryParams"; // key to specify the query parameters that need to be sent with each sync download request

        internal const string UploadTag = "upload";
        internal const string DownloadTag = "download";
        internal const string SyncPendingRecords = "pendingSyncRecords";
        internal const string DeviceDbPath = "deviceDbPath";
        internal const string Phase = "phase";
        internal const string State = "state";
        internal const string UploadedRecords = "totalUploadedRecords";
        internal const string DownloadedRecords = "totalDownloadedRecords";
        internal const string TotalRecordsToUpload = "totalRecordsToUpload";

        internal const string NumberOfObjectsToSync = "totalObjectsToSync";     // Total number of Objects being accessed

        internal const string Name = "name";
        internal const string StatsKey = "syncStats";
        internal const string StartTime = "startTime";
        internal const string UploadStats = "uploadStats";
        internal const string BatchNumber = "batchNumber";
        internal const string GetSyncStats = "getSyncStats";
        internal const string DownloadStats = "downloadStats";
        internal const string NumberOfRecords = "numberOfRecords";
        internal const string SyncElapsedTime = "syncElapsedTime";
        internal const string RequestCreationTime = "requestCreationTime";

        internal const string NetworkDurationTime = "networkDurationTime";
        internal const string ResponseParsingTime = "responseParsingTime";
        internal const string DataPersistanceTime = "dataPersistanceTime";

        internal const string TotalRecordsSynced = "numberOfRecordsSynced";
        internal const string IsLastBatch = "isLastBatch";
        /// <summary>
        /// ASC and DESC are SQL keywords, but the two _IGNORECASE values are not, so those cannot
        /// go into an ORDER BY clause as they stand.
        /// </summary>
        internal const string OrderByAscending = "ASC";
        internal const string OrderByDescending = "DESC";
        internal const string OrderByAscendingIgnoreCase = "ASC_IGNORECASE";
        internal const string OrderByDescendingIgnoreCase = "DESC_IGNORECASE";
        /// <summary>
        /// CrudOptionWhereCondition and CrudOptionWhereConditionAsAString are separate keys that
        /// differ only by their suffix.
        /// </summary>
        internal const string CrudOptionDistinct = "distinct";
        internal const string CrudOptionOrderByMap = "orderByMap";
        internal const string CrudOptionPrimaryKeys = "primaryKeys";
        internal const string CrudOptionLikeCondition = "likeCondition";
        internal const string CrudOptionWhereCondition = "whereCondition";
        internal const string CrudOptionProjectionColumns = "projectionColumns";
        internal const string CrudOptionWhereConditionAsAString = "whereConditionAsAString";
        internal const string TrackChanges = "trackChanges";
        internal const string MarkForUpload = "markForUpload";
        internal const string TrackIntermediateUpdates = "trackIntermediateUpdates";

        /// <summary>
        /// BinaryContext shares "context" with KSConstants.Context and KSNetworkConstants.Context.
        /// </summary>
        internal const string BinaryColumnName = "columnName";
        internal const string BinaryForceDownload = "forceDownload";
        internal const string BinaryFileId = "fileId";
        internal const string BinaryContext = "context";
        internal const string BinaryFilePath = "filePath";
        internal const string ApplicationSyncSuccessResponse = "successResponse";
        internal const string ApplicationSyncFailureResponse = "failureResponse";

        internal const string ApplicationSyncMode = "syncMode"; // "parallel"

        internal const string ApplicationSyncParallel = "parallel"; // For Parallel mode of Application sync
        internal const string ApplicationSyncObjectServiceOptions = "objectServicesOptions";

        /// <summary>
        /// ApplicationSyncDefaultMode has the same text as ApplicationSyncParallel, so the default
        /// compares equal to parallel. ApplicationSyncSequential is the other mode value.
        /// </summary>
        internal const string ApplicationSyncDefaultMode = "parallel";

        internal const string ApplicationSyncSequential = "sequential";

        internal const string TreatBooleanAsNumeric = "treatBooleanFieldValuesAsNumeric";                  //whether Boolean fields are to be treated as Number fields or not ? Default Value false
    }
}
