/*
 * Holds the fixed keys, SQL fragments, table and column names, limits, status and error codes, and
 * small enums that the offline object code shares, grouped into static classes by area. The only
 * logic tied to this code is on KSObjectAttributeDataType: GetStringValue in KSString.cs reads
 * each member's KSStringValue attribute to get a SQLite column type. Many constants in different
 * classes hold the same text, such as "url", "name", "action", "opstatus" and "metadata_url", so a
 * lookup matches whichever constant a caller used, and editing only one copy splits them.
 * Templates with {n} slots are filled with string.Format and take raw SQL text.
 */
using System;
using System.Linq;

namespace OfflineObjects.Constants
{
    /// <summary>
    /// Values are explicit: 0, 1 and 2. NotDone is 0, so a field of this type reads as NotDone
    /// until it is assigned.
    /// </summary>
    enum KSIntegrityCheckStatus
    {
        NotDone = 0,
        Successful = 1,
        Failed = 2
    }

    /// <summary>
    /// Members take implicit values 0 through 4 in declared order. Inserting a member shifts the
    /// numbers of every member after it. The default value is BeginPrepare.
    /// </summary>
    enum KSHttpServicePhase
    {
        BeginPrepare,
        EndPrepare,
        BeginRequest,
        ProcessRequest,
        EndRequest
    }

    /// <summary>
    /// Get is member 0 and therefore the default value of an unassigned field.
    /// </summary>
    enum KSHttpMethod
    {
        Get,
        Post,
        Put,
        Delete,
        Head,
        Options,
        Trace
    }

    /// <summary>
    /// Plain C# string equality is ordinal and case-sensitive, so the exact casing of each value
    /// matters. For example, Datatype here is "dataType" while
    /// KSMetadataConstants.AttributesDataType is "datatype", and the two never compare equal.
    /// </summary>
    static class KSConstants
    {
        /// <summary>
        /// Capacity hint of 32: a collection sized with it holds 32 items before it has to grow.
        /// </summary>
        internal const Int32 CollectionDefaultCapacity = 32;

        /// <summary>
        /// The string values, not the field names, are what any comparison or log sees. Two of them
        /// differ from their field names: ClientChangesUploaderTask holds
        /// "ClientChangeUploaderTask" and DeltaChangedDownloaderTask holds
        /// "DeltaChangesDownloaderTask".
        /// </summary>
        internal const string DelegateInvokerTask = "DelegateInvokerTask";
        internal const string ClientChangesUploaderTask = "ClientChangeUploaderTask";
        internal const string DeltaChangedDownloaderTask = "DeltaChangesDownloaderTask";
        internal const string DownloadChangesCommitterTask = "DownloadChangesCommitterTask";

        internal const string SyncTask = "SyncTask";
        internal const string SyncDownloadTask = "SyncDownloadTask";
        internal const string SyncUploadTask = "SyncUploadTask";

        internal const string EmptyString = "";

        /// <summary>
        /// Several pairs in this class hold the same text and so address one key: Url and
        /// ObjectServiceUrl ("url"), Name and TableName ("name"), and Action and ObjectsAction
        /// ("action").
        /// </summary>
        internal const string Url = "url";
        internal const string Echo = "echo";
        internal const string Name = "name";
        internal const string RowId = "rowId";
        internal const string Errors = "errors";
        internal const string Filter = "filter";
        internal const string Object = "object";
        internal const string Action = "action";
        internal const string ErrMsg = "errmsg";
        internal const string Records = "records";
        internal const string Version = "version";
        internal const string Context = "context";
        internal const string Objects = "objects";
        internal const string Checksum = "checksum";
        internal const string Opstatus = "opstatus";
        internal const string Metadata = "metadata";
        internal const string Datatype = "dataType";
        /// <summary>
        /// Ends in a space so a column can be appended directly: GroupBy + "name" gives "GROUP BY
        /// name".
        /// </summary>
        internal const string GroupBy = "GROUP BY ";
        internal const string Timestamp = "timestamp";
        internal const string _Metadata = "_metadata";
        internal const string SessionId = "sessionID";
        internal const string ScopeName = "scopename";
        internal const string OfflineFlag = "offline";

        /// <summary>
        /// Batch numbering starts at 1, the same value as KSMetadataConstants.DefaultBatchNumber.
        /// </summary>
        internal const int DefaultBatchNumber = 1;

        internal const string ObjectServiceUrl = "url";
        internal const string ObjectName = "objectname";
        internal const string SyncObject = "SyncObject";
        internal const string HttpMethod = "HTTPMethod";

        internal const string OfflineFlagValue = "true";
        internal const string DataObjects = "dataObjects";
        internal const string RecordCount = "recordCount";
        internal const string RequestBody = "requestBody";
        internal const string SyncOptions = "syncOptions";
        internal const string DeltaContext = "deltacontext";
        internal const string UploadErrors = "uploadErrors";
        internal const string ProcessCount = "processCount";
        internal const string FailureCount = "failureCount";
        internal const string SuccessCount = "successCount";
        internal const string SqlDDLStatements = "sql_ddl";
        internal const string TotalRecords = "totalRecords";
        internal const string TotalObjects = "totalObjects";
        internal const string AbortOnError = "abortonError";
        internal const string RequestHeaders = "requestHeader";
        internal const string DownloadErrors = "downloadErrors";
        internal const string ServerEndpoint = "serverEndpoint";
        internal const string HasMoreRecords = "hasMoreRecords";
        /// <summary>
        /// -1, the same value as KSMetadataConstants.DefaultReplaySequenceNumber.
        /// </summary>
        internal const int DefaultRSNOfPreviousBatch = -1;
        internal const string RequestQueryParams = "queryParams";       // to be sent in the upload/download request
        internal const string TotalNamespaces = "totalNamespaces";
        internal const string IgnoreDuplicates = "ignore_duplicate";
        internal const string CompletionHandler = "completionHandler";

        internal const string UploadBatchErrors = "uploadBatchErrors";
        internal const string CacheUploadErrors = "cacheUploadErrors";

        internal const string UploadBatchNumber = "uploadBatchNumber";
        internal const string DownloadBatchNumber = "downloadBatchNumber";
        internal const string DownloadBatchErrors = "downloadBatchErrors";

        /// <summary>
        /// Same text as KSDatabaseConstants.ReplaySequenceNumber, which is also written literally
        /// into AttributeFragmentForHistoryTable.
        /// </summary>
        internal const string ReplaySequenceNumber = "replaysequencenumber";
        internal const string UploadCache = "uploadCache"; // in Upload request to provide Row ID for the upload request
        internal const string SdkObjectCreationTime = "sdkObjectCreationTime";

        internal const string UploadBatchParams = "uploadBatchParams"; // value is an AnonymousMap containing BatchSize, BatchNumber
        internal const string ObjectServiceMetadataContext = "objectServiceMetadataContext";
        /// <summary>
        /// ObjectServiceMetadataURL, ObjectServiceMetadataUrl and
        /// KSMetadataConstants.SyncServerMetadataUrl all hold "metadata_url".
        /// </summary>
        internal const string ObjectServiceMetadataURL = "metadata_url";
        internal const string ObjectsCacheTimeout = "cache_timeout";
        internal const string ObjectsAction = "action";
        internal const string Objs = "objs";
        internal const string TableName = "name";
        internal const string Delta = "delta";

        internal const string InternalUserInfo = "internalUserInfo";
        /// <summary>
        /// "$expand" and "$filter" are OData system query option names. The EqualsTo forms include
        /// the "=", so a value follows directly: DollarFilterEqualsTo + "x eq 1" gives "$filter=x
        /// eq 1".
        /// </summary>
        internal const string DollarExpand = "$expand";
        internal const string DollarFilter = "$filter";
        internal const string ODataString = "odatastring";
        internal const string DollarFilterEqualsTo = "$filter=";
        internal const string DollarExpandEqualsTo = "$expand=";

        internal const string ObjectServiceName = "objectServiceName";
        internal const string ObjectServiceMetadataUrl = "metadata_url";
        internal const string DelegateTaskCommand = "DelegateTaskCommand";
        internal const string ObjectServicesContext = "objectServicesContext";
        internal const string IsDeltaContextChanged = "isDeltaContextChanged";
        internal const string ShouldCreateObjectTables = "shouldCreateObjectTables";
        internal const string AreThereChangesToUpload = "areThereChangesToUpload";
        /// <summary>
        /// Same text as Metadata above.
        /// </summary>
        internal const string ObjectMetadata = "metadata";

        internal const string OrderByAscending = "ASC";
        /// <summary>
        /// These are string.Format templates. The two-slot form with ("Upload failed", "timeout")
        /// gives "Upload failed: timeout", and the three-slot form adds another ": " and a third
        /// part.
        /// </summary>
        internal const string ErrMessageWithDetailsFormat = "{0}: {1}";
        internal const string ErrMessageWithDetailsFormats = "{0}: {1}: {2}";
        internal const int MaxPassCountForHierarchicalUploads = 10;
        internal const int NumRecordsInResult = 1;
        
        internal const string ClaimsToken = "claims_token";

    }

    /// <summary>
    /// The keyword prefixes from SqlCreate to SqlDropTable end in a space for direct concatenation.
    /// The clause words from SqlRenameTo to SetClauseEnd do not, so callers must add their own
    /// spaces around them.
    /// </summary>
    static class KSDatabaseConstants
    {
        internal const int MaxSqlQueryLength = 500;
        /// <summary>
        /// 999 matches SQLite's long-standing default limit on bound parameters in one statement. A
        /// statement with 1,000 "?" placeholders exceeds it, so longer value lists have to be split
        /// into chunks of at most 999.
        /// </summary>
        internal const int SqliteMaxVariableNumber = 999;

        /**
        This is the only directory where Ksyncmf is allowed to create / alter or deal with any databases.
        All other directories under db should be considered deprecated and can be cleaned up
        */
        internal const string SyncDatabaseDirectoryName = "Database";
        /// <summary>
        /// Joined with SyncDatabaseDirectoryName, Path.Combine gives "Database/sync.db", using the
        /// platform's own separator.
        /// </summary>
        internal const string SyncDatabaseName = "sync.db";

        /// <summary>
        /// For example, SqlDelete + "[orders]" gives "DELETE FROM [orders]". Because SqlCreate
        /// carries IF NOT EXISTS, running it for a table that already exists does nothing instead
        /// of raising an error.
        /// </summary>
        internal const string SqlCreate = "CREATE TABLE IF NOT EXISTS ";
        internal const string SqlDelete = "DELETE FROM ";
        internal const string SqlInsert = "INSERT INTO ";
        /// <summary>
        /// In SQLite, INSERT OR REPLACE deletes any row that clashes on a unique or primary key and
        /// then inserts the new row, whereas SqlInsert raises a constraint error on the same clash.
        /// </summary>
        internal const string SqlInsertOrReplaceInto = "INSERT OR REPLACE INTO ";
        internal const string SqlSelectAll = "SELECT * FROM ";
        internal const string SqlUpdate = "UPDATE ";
        internal const string SqlDropTable = "DROP TABLE ";

        /// <summary>
        /// Single-character separators. For example, "sales" + '.' + "orders" gives "sales.orders",
        /// and '_' joins parts of a table name the same way.
        /// </summary>
        internal const char NamespaceSuffixCharacter = '.';
        internal const char TableTypeConnectorCharacter = '_';
        /// <summary>
        /// SQLite accepts square brackets as identifier quotes, so wrapping a name in these two
        /// lets it contain spaces, dots or keywords: "order items" becomes "[order items]".
        /// </summary>
        internal const string TableNameStartCharacter = "[";
        internal const string TableNameEndCharacter = "]";
        /// <summary>
        /// Suffix for a second table name: "orders" + "_temp" gives "orders_temp".
        /// </summary>
        internal const string UnderscoreTemp = "_temp";

        /** attribute name constants **/
        internal const string LordevelSyncHashSum = "konysynchashsum";

        /// <summary>
        /// The change-type and change-time column names here, together with the hash-sum column
        /// above, are written literally inside the AttributeFragment strings below. Renaming one of
        /// them means editing those fragments as well.
        /// </summary>
        internal const string LordevelSyncChangeType = "konysyncchangetype";
        internal const string LordevelSyncChangeTime = "konysyncchangetime";

        internal const string UploadCacheObjectName = "object_name";
        internal const string UploadCacheObjectType = "object_type";
        internal const string UploadCacheRequestBody = "request_body";
        internal const string UploadCacheRequestId = "request_id";
        internal const string UploadCacheRequestContext = "request_context";
        internal const string UploadCacheNoOfReattempts = "no_of_reattempts";
        internal const string UploadCacheLastAttempted = "last_attempted";

        //Blob Manager Related
        internal const string BlobManagerPrimaryKeyId = "id";

        internal const string BlobManagerFilePath = "filePath";
        internal const string BlobManagerState = "state";
        internal const string BlobManagerMarkForDeletion = "markForDeletion";

        /// <summary>
        /// This column name is also written literally in all three AttributeFragment strings.
        /// </summary>
        internal const string UploadSessionNumber = "uploadsessionno";

        internal const string FilterValue = "filtervalue";
        internal const string ReplaySequenceNumber = "replaysequencenumber";
        internal const string LastGeneratedId = "lastgeneratedid";

        /** SQL statements constants **/

        internal const string SqlIntMax = "9223372036854775807";
        /// <summary>
        /// These words carry no spaces of their own. For example, SqlAlter + " [t] " + SqlRenameTo
        /// + " [t2]" gives "ALTER TABLE [t] RENAME TO [t2]".
        /// </summary>
        internal const string SqlRenameTo = "RENAME TO";
        internal const string SqlSet = "SET";
        /// <summary>
        /// CASE, WHEN, THEN and SetClauseEnd ("END") build a CASE expression such as "SET col =
        /// CASE id WHEN 1 THEN 'a' END". Because there is no ELSE, SQLite yields NULL for a row
        /// that matches no WHEN.
        /// </summary>
        internal const string SqlCase = "CASE";
        internal const string SqlWhen = "WHEN";
        internal const string SqlThen = "THEN";
        internal const string SqlWhere = "WHERE";
        internal const string SqlIn = "IN";
        internal const string SqlAlter = "ALTER TABLE";
        /// <summary>
        /// The table name goes in parentheses after this text. SQLite returns one row per column
        /// with cid, name, type, notnull, dflt_value and pk.
        /// </summary>
        internal const string SqlPragma = "PRAGMA table_info";

        internal const string SetClauseEnd = "END";

        /// <summary>
        /// Each fragment begins with ", " so it can follow the last column definition inside a
        /// CREATE TABLE column list. The main and original fragments are identical. The history
        /// fragment lists the columns in a different order and adds the replay sequence number and
        /// change time columns.
        /// </summary>
        internal const string AttributeFragmentForMainTable = ", konysyncchangetype INTEGER, uploadsessionno INTEGER, konysynchashsum TEXT";
        internal const string AttributeFragmentForHistoryTable = ", uploadsessionno INTEGER, konysyncchangetype INTEGER, replaysequencenumber INTEGER, konysyncchangetime NUMERIC, konysynchashsum TEXT";
        internal const string AttributeFragmentForOriginalTable = ", konysyncchangetype INTEGER, uploadsessionno INTEGER, konysynchashsum TEXT";

        /** System tables **/

        internal const string SqlTableLordevelSyncObjectDeltaContext = "[konysyncOBJECTDELTACONTEXT]";
        /// <summary>
        /// This is the bare twin of the bracketed name on the line above, and it must stay equal to
        /// the text inside those brackets. The upload cache pair below works the same way.
        /// </summary>
        internal const string SqlTableLordevelSyncObjectDeltaContextWithoutBraces = "konysyncOBJECTDELTACONTEXT";
        internal const string SqlTableLordevelSyncMetaInfo = "[konysyncMETAINFO]";
        internal const string SqlTableLordevelSyncBlobManager = "[konysyncBLOBMANAGER]";
        internal const string SqlTableLordevelSyncUploadCache = "[konysyncUPLOADCACHE]";
        internal const string SqlTableLordevelSyncUploadCacheWithoutBraces = "konysyncUPLOADCACHE";

        /** Metadata Table Constants **/

        internal const string MetadataTableName = "[konysyncMETADATA]";

        /// <summary>
        /// These column names are spelled out again inside the query strings below, so a rename has
        /// to be made in both places.
        /// </summary>
        internal const string MetadataTableObjectServiceName = "objectServiceName";
        internal const string MetadataTableMetadataJSON = "metadataJSON";
        internal const string MetadataTableDeltaContext = "deltaContext";
        internal const string MetadataTableVersion = "version";

        /// <summary>
        /// objectServiceName is the primary key, so the table holds at most one row per object
        /// service name.
        /// </summary>
        internal const string MetadataTableCreateQuery = "CREATE TABLE IF NOT EXISTS [konysyncMETADATA] (objectServiceName TEXT PRIMARY KEY, metadataJSON TEXT, deltaContext TEXT, version TEXT);";
        /// <summary>
        /// string.Format pastes {0} to {3} in as raw SQL, so each argument must already be a
        /// complete literal, such as 'svc' with its quotes. A plain INSERT fails with a constraint
        /// error when that objectServiceName already has a row.
        /// </summary>
        internal const string MetadataTableInsertQuery = "INSERT INTO [konysyncMETADATA]( objectServiceName, metadataJSON, deltaContext ,version) values ({0}, {1}, {2}, {3});";
        /// <summary>
        /// Ends with "= " so a quoted name literal can be appended directly, as in + "'svc'". The
        /// query returns metadataJSON, deltaContext and version in that order.
        /// </summary>
        internal const string MetadataTableSelectMetadataJsonAndDeltaContextQueryTemplate = "SELECT metadataJSON, deltaContext, version from [konysyncMETADATA] where objectServiceName = ";
        /// <summary>
        /// The placeholder order differs from the insert template: {3} is objectServiceName here,
        /// but in MetadataTableInsertQuery it is {0}.
        /// </summary>
        internal const string MetadataTableUpdateJsonQueryTemplate = "UPDATE [konysyncMETADATA] SET metadataJSON= {0},deltaContext= {1},version= {2} WHERE objectServiceName = {3};";

        /// <summary>
        /// These hold the same values as MetadataTableMetadataJSON, MetadataTableDeltaContext and
        /// MetadataTableVersion.
        /// </summary>
        internal const string MetadataTableMetadataJsonAttribute = "metadataJSON";
        internal const string MetadataTableDeltaContextAttribute = "deltaContext";
        internal const string MetadataTableVersionAttribute = "version";

        internal const string RecordCount = "recordCount";
        /*------------------------------Properties Table Constants ----------------------------*/

        internal const string PropertiesTableName = "konysyncPROPERTIES";
        internal const string DBSchemaVersion = "dbschemaversion";

        /// <summary>
        /// VACUUM rebuilds the whole database file to reclaim free pages, and SQLite refuses to run
        /// it inside an open transaction.
        /// </summary>
        internal const string SqlVacuumCommand = "VACUUM;";

        /// <summary>
        /// These are the two columns of the properties table, spelled out again in
        /// PropertiesTableCreateQuery. key is the primary key, so each key holds a single value.
        /// </summary>
        internal const string PropertiesTableKeyColumn = "key";
        internal const string PropertiesTableValueColumn = "value";

        /// <summary>
        /// Unlike the other system tables, this table name appears without square brackets, both
        /// here and in PropertiesTableName.
        /// </summary>
        internal const string PropertiesTableCreateQuery =
            "CREATE TABLE IF NOT EXISTS konysyncPROPERTIES ( key TEXT PRIMARY KEY, value TEXT  ) ";

        /// <summary>
        /// A column name is appended to this prefix; "photo", for example, produces the prefix
        /// followed by "photo".
        /// </summary>
        internal const string LordevelBlobRefIdColumnPrefix = "lordevelBlobId_";
    }

    /// <summary>
    /// PerfLogName ends with a space, so text appended to it stays separated.
    /// </summary>
    static class KSLogConstants
    {
        internal const string LogName = "NORNELIAObjects";
        internal const string PerfLogName = "SyncPerf ";
        internal const int LoggingIndirectionLevel = 1;
    }

    /// <summary>
    /// Several keys share text, so one key string serves each of these entries. ObjectsName,
    /// NamespaceName, AttributesName and RelationShipName are all "name"; ObjectsAction,
    /// AttributesAction and RelationShipAction are all "action".
    /// </summary>
    static class KSMetadataConstants
    {
        internal const string DeltaContent = "delta_context";
        internal const string Batch_Context = "batch_context";
        internal const string BatchContext = "bc";
        internal const string BatchDelta = "bdelta";
        internal const string BatchId = "batchid";
        /// <summary>
        /// Begins with "$" like the OData option names in KSConstants.
        /// </summary>
        internal const string BatchSizeFilter = "$batchsize";

        internal const string TimeStamp = "timestamp";
        internal const string ErrCode = "errcode";
        internal const string ErrMsg = "errmsg";
        internal const string IntermediateErrMsg = "intermediateErrors";

        /// <summary>
        /// This is capital "Objects", unlike KSConstants.Objects ("objects"), and an ordinal
        /// comparison treats them as different keys.
        /// </summary>
        internal const string DownloadResponseObjectsKey = "Objects";
        internal const string CurrentDownloadObject = "curobj";
        internal const string UploadFailedObjects = "uploadFailedObjects";
        internal const string ObjectsName = "name";
        internal const string NamespaceName = "name";
        internal const string ObjectsKeys = "key";
        internal const string ObjectsFields = "fields";
        internal const string Namespaces = "namespaces";
        internal const string ObjectsCacheTimeout = "cache_timeout";

        internal const string ObjectsRelationships = "relationships";
        internal const string ObjectsAction = "action";
        internal const string Operations = "operations";
        internal const string ObjectsSoftDeleteField = "softdelete_field";

        internal const string AttributesName = "name";
        internal const string AttributesDataType = "datatype";
        internal const string AttributesLength = "length";
        internal const string AttributesSourceDatatype = "source_datatype";
        internal const string AttributesAutoGenerated = "auto_generated";
        internal const string AttributesNullable = "nullable";
        internal const string AttributesCreatable = "creatable";
        internal const string AttributesUpdatable = "updatable";
        internal const string AttributesAction = "action";

        internal const string RelationShipName = "name";
        internal const string RelationShipType = "type";
        internal const string RelationShipAction = "action";
        internal const string RelationShipTargetObject = "target_object";
        internal const string RelationShipTargetAttributes = "target_fields";
        internal const string RelationShipSourceAttributes = "source_fields";
        internal const string RelationShipCascade = "cascade";
        internal const string RelationShipBackendCascadeSupport = "backend_cascade_support";

        internal const string SupportedObjectsActions = "actions";
        internal const string OperationType = "type";

        internal const string SupportedObjects = "supportedObjects";

        internal const string MetaTableQueries = "MetaTableQueries";

        internal const string DownloadResponseMetadata = "downloadResponseMetadata";
        internal const string UploadResponseMetadata = "uploadResponseMetadata";

        internal const string RecordCountKey = "recordCount";
        internal const string CreatedRecordsKey = "createdRecords";
        internal const string UpdatedRecordsKey = "updatedRecords";
        internal const string PartialUpdatedRecordsKey = "partialUpdatedRecords";
        internal const string DeletedRecordsKey = "deletedRecords";

        internal const string MetadataJsonString = "metadataJSONString";
        /* Sync Specific Constants */
        internal const string SyncEmptyNameSpace = "";
        internal const string SyncEmptyObjectServiceName = "";
        /// <summary>
        /// UnnamedNamespaceWithDot is UnnamedNamespace followed by
        /// KSDatabaseConstants.NamespaceSuffixCharacter ('.'), so the two need the same edit.
        /// </summary>
        internal const string UnnamedNamespace = "lordevel_unnamed";
        internal const string UnnamedNamespaceWithDot = "lordevel_unnamed.";
        internal const string SyncEmptyNamespaceName = "";

        /// <summary>
        /// The defaults are -1 for the sequence number, 1 for the first batch, 500 for the general
        /// batch size and 50 for uploads.
        /// </summary>
        internal const int DefaultReplaySequenceNumber = -1;
        internal const int DefaultBatchNumber = 1;
        internal const int DefaultBatchSize = 500;
        internal const int DefaultUploadBatchSize = 50;               // Sync Supports 50 records per Batch in Upload
        internal const string SyncServerMetadataUrl = "metadata_url";

        internal const string RootMetadataObject = "rootMetadataObject";
        internal const string MetadataObject = "metadataObject";

    }

    static class KSNetworkConstants
    {
        internal const string OpStatus = "opstatus";
        internal const string HttpStatusCode = "httpStatusCode";

        /// <summary>
        /// These are the standard HTTP status codes 200 OK and 429 Too Many Requests.
        /// </summary>
        internal const int HttpOk = 200;
        internal const int HttpTooManyRequests = 429;

        internal const string Context = "context";
        internal const string Parts = "parts";
        internal const string PartName = "name";
        internal const string Boundary = "boundary";

        internal const string ContentType = "Content-Type";
        internal const string PartContent = "partContent";

        internal const string ContentTyeApplicationJson = "application/json";
        internal const string ContentTypeOctetStream = "application/octet-stream";
        internal const string ContentTypeFormUrlEncode = "form/x-www-form-urlencoded";
        internal const string ContentTypeApplicationUrlEncode = "application/x-www-form-urlencoded";

        internal const string Salt = "salt";
        internal const string Algo = "algo";
        internal const string HeaderName = "headerName";
        internal const string HostNamesList = "hostNamesList";
        internal const string ValidateResponse = "validateResp";

        internal const string HttpResponseObject = "httpResponse";

        internal const string IntegrityStatus = "IntegrityStatus";
        internal const string SkipMessageIntegrity = "skipMessageIntegrity";
        internal const string AllowableCertificates = "allowableCertificates";
        internal const string TrustAllCertificates = "all";

        internal const string NetworkConnectionTimeout = "networkConnectionTimeout";
        /// <summary>
        /// 180000 milliseconds is 180 seconds, or three minutes.
        /// </summary>
        internal const int NetworkDefaultConnectionTimeout = 180000;        // Millis

        /// <summary>
        /// 500100 and 500200 bound the partial-success range; for example, 500150 lies inside it.
        /// 500210 sits just above that range as a separate status, and 0 is full success.
        /// </summary>
        internal const int PartialSuccessOptstatusMinValue = 500100;
        internal const int PartialSuccessOpstatusMaxValue = 500200;
        internal const int OpstatusRequestAlreadyInProgress = 500210;
        internal const int OpstatusSuccess = 0;

        internal const string EnableBackgroundSync = "backgroundSyncEnabled";
        internal const string HttpStatus = "httpStatus";
    }

    /// <summary>
    /// Codes 2037 and 2038 fall inside the reserved range, but no constant in this class uses them.
    /// </summary>
    static class KSNetworkErrorCodes
    {
        /* NOTE: Our Network Layer Error codes starts from 2030 and ends with 2099. Kindly take specific care while
         * adding new network layer errors . Do ensure you are not repeating the same error codes used by iOS/Java/other platforms
         */

        internal const int GenericNetworkError = 2030;
        internal const int NetworkConnectionTimeout = 2031;
        internal const int NetworkSocketTimeout = 2032;
        internal const int NetworkSecurityError = 2033;
        internal const int NetworkCannotConnectToHost = 2034;
        internal const int NetworkCannotResolveHost = 2035;
        internal const int NetworkInternetConnectivityNotAvailable = 2036;
        /* Network layer Error Codes */

        internal const int NetworkInvalidUrl = 2039;
        internal const int NetworkInvalidRequestContentType = 2040;
        internal const int NetworkFormatContentError = 2041;
        internal const int NetworkInvalidMessageIntegrityProperties = 2042;
    }

    /// <summary>
    /// Each message named EM plus a code name pairs with the KSNetworkErrorCodes constant of that
    /// name, for example EMNetworkInvalidUrl with NetworkInvalidUrl. The last five entries have no
    /// matching code there.
    /// </summary>
    static class KSNetworkErrorMessages
    {
        internal const string EMGenericNetworkError = "An error occurred in the network layer";
        internal const string EMNetworkConnectionTimeout = "Network call failed due to connection timeout";
        internal const string EMNetworkSocketTimeout = "Network call failed due to socket connection timeout";
        internal const string EMNetworkSecurityError = "Network call failed due to security related issues";
        internal const string EMNetworkCannotConnectToHost = "Unable to connect to host";
        internal const string EMNetworkCannotResolveHost = "Host is not found";
        internal const string EMNetworkInternetConnectivityNotAvailable = "No active internet connectivity found";

        /* Network layer Error Codes */

        internal const string EMNetworkInvalidUrl = "The url used is invalid";
        internal const string EMNetworkInvalidRequestContentType = "Invalid request content type sent.";
        internal const string EMNetworkFormatContentError = "Error in formatting the content.";
        internal const string EMNetworkInvalidMessageIntegrityProperties = "Properties sent for setting HTTP message integrity is invalid.";

        /// <summary>
        /// Same "{0}: {1}" text as KSConstants.ErrMessageWithDetailsFormat.
        /// </summary>
        internal const string EMMessageWithDetailsFormat = "{0}: {1}";
        internal const string RequestAlreadyInProgress = "The upload request is already in progress";
        internal const string InvalidResponseObject = "Network response is either null or invalid JSON";
        internal const string EMNetworkInvalidOpstatusFromServer = "Server responded with error opstatus";
        internal const string EMNetworkMessageIntegrityFailure = "HTTP message integrity check failed.";
    }

    /// <summary>
    /// Every member carries a KSStringValue that GetStringValue returns as a SQLite column type;
    /// Boolean.GetStringValue() gives "NUMERIC". Several members share a type, so the mapping
    /// cannot be reversed: Number, Boolean and Numeric all give "NUMERIC", and Blob and Binary both
    /// give "BLOB".
    /// </summary>
    enum KSObjectAttributeDataType
    {
        [KSStringValue("INTEGER")]
        Integer,
        [KSStringValue("NUMERIC")]
        Number,
        [KSStringValue("NUMERIC")]
        Boolean,
        [KSStringValue("TEXT")]
        Text,
        [KSStringValue("TEXT")]
        String,
        [KSStringValue("BLOB")]
        Blob,
        [KSStringValue("BLOB")]
        Binary,
        [KSStringValue("REAL")]
        Real,
        [KSStringValue("NUMERIC")]
        Numeric,
        /// <summary>
        /// DATE is not one of SQLite's type names with its own affinity, so SQLite gives a column
        /// declared DATE numeric affinity.
        /// </summary>
        [KSStringValue("DATE")]
        Date,
        [KSStringValue("NULL")]
        Null
    }

    /// <summary>
    /// HTTP header names are matched case-insensitively, so their casing here does not affect
    /// matching. These members are public, but the class itself is internal, so they stay inside
    /// the assembly.
    /// </summary>
    static class KSRequestHeaderFields
    {
        public const string XLordevelAuthorization = "X-Mivetia-Authorization";
        public const string XHttpMethodOverride = "X-Http-Method-Override";
        public const string XLordevelReportingParams = "X-Mivetia-ReportingParams";
        public const string XLordevelAPIVersion = "X-Mivetia-API-Version";
        public const string ContentType = "Content-Type";
        public const string HttpOverrideUpload = "UPLOAD";
        public const string XLordevelServiceVersion = "X-Mivetia-Service-Version";
        /// <summary>
        /// This value is sent in the XLordevelServiceVersion header.
        /// </summary>
        public const string XLordevelServiceVersionValue = "2.0";
        public const string XLordevelRequestCacheId = "X-Mivetia-RequestCacheId";

    }

    /// <summary>
    /// There are no explicit values, so RequestContentTypePlain is 0 and is the default.
    /// </summary>
    enum KSRequestContentType
    {
        RequestContentTypePlain,
        RequestContentTypeJSON,
        RequestContentTypeFormURLEncoded,
        RequestContentTypeMultipart,
        RequestContentTypeNone,
        RequestContentTypeDefault
    }

    /// <summary>
    /// None, at 0, is the default; the other members take 1, 2 and 3 in order.
    /// </summary>
    enum KSRelationshipType
    {
        None = 0,
        OneToMany,
        ManyToOne,
        OneToOne
    }

    /// <summary>
    /// Offline is 0, so an unassigned field of this type reads as Offline.
    /// </summary>
    enum KSSDKObjectMode
    {
        Offline = 0,
        Online
    }

    /// <summary>
    /// This is the only public enum here, so its numbers can reach code outside the assembly. The
    /// first five members take 0 to 4 implicitly, so create is 1 and delete is 3. The rest have
    /// fixed numbers (70, 80, 90, 91 and 93), so inserting a member among the first five shifts
    /// only those.
    /// </summary>
    public enum KSSDKObjectRecordAction
    {
        update, create, partialupdate, delete, read,
        deferedAndDontTrackIntermediateUpdates = 70,
        dontTrackIntermediateUpdates = 80,
        deferredupdate = 90,
        deferredcreate = 91,
        deferreddelete = 93
    }
    
    /// <summary>
    /// Custom is the only member and, being 0, is also the default.
    /// </summary>
    enum KSSyncConflictResolutionPolicy
    {
        Custom = 0
    }

    /// <summary>
    /// True is 0 and False is 1, so casting these members to int does not follow the usual
    /// convention where false is 0.
    /// </summary>
    enum KSStatsOptions
    {
        True = 0, False = 1, All = 2
    }
}
