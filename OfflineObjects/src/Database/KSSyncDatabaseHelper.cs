/*
 * Provides static helpers over one shared DatabaseAPI instance for the offline sync layer. They
 * resolve and initialize the sync.db file, turn DatabaseException into KSOfflineObjectsException,
 * and build and run prepared statements against each object's main, Original and History tables.
 * For upload, pending History rows inside a replay-sequence window become records. Upload
 * responses are then applied per primary key in one transaction each, which cleans History,
 * restores or deletes Original, rewrites checksums and pushes server-assigned keys into child
 * tables. Rollback rebuilds Main from Original. InitializeDatabase must run first, because the
 * DatabaseAPI property throws until the shared field is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.Utils;
using OfflineObjects.Engine;
using OfflineObjects.ObjectModel;
using CommonUtils = OfflineObjects.Utils.KSCommonUtils;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Setup.Utils;
using OfflineObjects.UploadCache;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;
using DictionaryUtility = SDKCommons.CommonUtility.DictionaryUtility;
using PerformanceUtils = SDKCommons.CommonUtility.PerformanceUtils;

namespace OfflineObjects.Database
{
    /// <summary>
    /// Every member is static and all database access goes through the single databaseAPI field, so
    /// every caller in the process shares one database connection object and one initialization
    /// state.
    /// </summary>
    class KSSyncDatabaseHelper
    {
        /// <summary>
        /// Comparison operator passed to KSQueryGenerator when History rows newer than the latest
        /// successfully uploaded row are wanted, that is rows still pending after an upload.
        /// </summary>
        private const string GreaterThan = ">";
        /// <summary>
        /// Comparison operator used when deleting History rows already covered by a successful
        /// upload, that is the successful row itself and everything before it.
        /// </summary>
        private const string LessThanOrEqualTo = "<=";
        /// <summary>
        /// Resolved once when the type is loaded; GetSyncDatabaseName builds its default folder
        /// under it and falls back to it directly if that folder cannot be created.
        /// </summary>
        static string localApplicatonDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Set only by InitializeDatabase and read through the DatabaseAPI property below; a later
        /// InitializeDatabase call replaces the instance for every caller.
        /// </summary>
        private static DatabaseAPI databaseAPI;

        /// <summary>
        /// Chooses the database file and opens it through DatabaseAPI, passing the same options
        /// dictionary on. A "deviceDbPath" option names a directory that must already exist, and
        /// "sync.db" is appended to it; for example "D:\data" becomes "D:\data\sync.db". Without
        /// that option the default per-process path from GetSyncDatabaseName is used.
        /// </summary>
        internal static void InitializeDatabase(Dictionary<string, object> options)
        {
            try
            {
                string databaseDirectoryPath = string.Empty;

                if (DictionaryUtility.TryGetValue<string, string>(options, "deviceDbPath", out databaseDirectoryPath))
                {
                    // A caller-supplied directory is never created here, unlike the default
                    // directory; a missing one is logged and reported with
                    // DeviceDatabasePathDoesNotExist.
                    if (!Directory.Exists(databaseDirectoryPath))
                    {
                        KSSyncLogger.Instance.LogError("Given deviceDbPath : " + databaseDirectoryPath + " doesn't exist");
                        throw new KSOfflineObjectsException(DatabaseErrorCodes.DeviceDatabasePathDoesNotExist, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the database layer", "Device database path " + databaseDirectoryPath + " doesn't exist"));
                    }
                    databaseDirectoryPath = Path.Combine(databaseDirectoryPath, "sync.db");
                }
                else
                {
                    databaseDirectoryPath = GetSyncDatabaseName();
                }
                KSSyncLogger.Instance.LogInfo("device database is getting initialized with path : " + databaseDirectoryPath);
                databaseAPI = DatabaseAPI.InitializeDatabase(databaseDirectoryPath, options);
            }
            catch (DatabaseException databseEx)
            {
                throw new KSOfflineObjectsException(databseEx.ErrorCode, databseEx.Domain, databseEx.Message, databseEx);
            }
        }

        /// <summary>
        /// Guard used by every database call in this class: before InitializeDatabase has set the
        /// field it throws DBGenericError with a "Database is not initialized" message instead of
        /// returning null.
        /// </summary>
        static DatabaseAPI DatabaseAPI
        {
            get
            {
                if (null == databaseAPI)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.DBGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the database layer", "Database is not initialized"));
                }
                return databaseAPI;
            }

        }


        /// <summary>
        /// Builds LocalApplicationData\&lt;process name&gt;\Database, creating it when absent, and
        /// returns that folder combined with "sync.db". A process named "MyApp" gets
        /// ...\MyApp\Database\sync.db. If any step throws, the failure is only logged as a warning
        /// and the file is placed directly in LocalApplicationData.
        /// </summary>
        internal static string GetSyncDatabaseName()
        {
            string path = String.Empty;
            try
            {
                path = Path.Combine(localApplicatonDataPath, Process.GetCurrentProcess().ProcessName, "Database");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogWarning("Error occurred while creating database path "
                                                 + e.ToString());
                path = localApplicatonDataPath;
            }
            KSSyncLogger.Instance.LogDebug("database directory path " + path);
            return Path.Combine(path, "sync.db");
        }

        /// <summary>
        /// Runs the raw query and converts the rows without object metadata, so boolean columns
        /// keep their stored numeric values.
        /// </summary>
        internal static List<KSSDKObjectRecord> GetRecordsForQueryToUpload(string query)
        {
            var recordsDictToUpload = GetRecordsFromDBForQuery(query);
            return RecordsFromRecordsDictToUpload(recordsDictToUpload);
        }

        /// <summary>
        /// Same as the overload above, but the object's metadata lets boolean columns be turned
        /// into true or false when the engine does not treat booleans as numeric.
        /// </summary>
        internal static List<KSSDKObjectRecord> GetRecordsForQueryToUpload(string query, KSSDKObject sdkObject)
        {
            var recordsDictToUpload = GetRecordsFromDBForQuery(query);
            return RecordsFromRecordsDictToUpload(recordsDictToUpload, sdkObject);
        }

        /// <summary>
        /// Passes a null object, which leaves metadata null and turns off the boolean conversion in
        /// the overload below.
        /// </summary>
        private static List<KSSDKObjectRecord> RecordsFromRecordsDictToUpload(List<Dictionary<string, object>> recordsFromDB)
        {
            return RecordsFromRecordsDictToUpload(recordsFromDB, null);
        }

        /// <summary>
        /// This is just a utility method to convert query data from Database
        /// into KSSDKObjectRecords, just as it's name suggests,
        /// data retrieved from execution of given query
        /// is the one uploaded, and hence the name RecordsFromRecordsDictToUpload
        /// </summary>
        private static List<KSSDKObjectRecord> RecordsFromRecordsDictToUpload(List<Dictionary<string, object>> recordsFromDB, KSSDKObject sdkObject)
        {
            // Converts each database row into a KSSDKObjectRecord. Only non-null columns are
            // copied, and the record is created on the first non-null value, so missing columns
            // stay absent instead of holding null. The stored change type and checksum are then
            // copied into the record's Action and metadata.
            var sdkObjectRecordsToUpload = new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity);
            KSObjectMetadata metadata = null;
            if (sdkObject != null)
            {
                metadata = sdkObject.Metadata;
            }
            foreach (var recordDict in recordsFromDB)
            {
                KSSDKObjectRecord sdkObjectRecord = null;
                foreach (var keyValue in recordDict)
                {
                    if (keyValue.Value != null)
                    {
                        if (sdkObjectRecord == null)
                        {
                            sdkObjectRecord = new KSSDKObjectRecord();
                        }
                        var value = keyValue.Value;
                        //change boolean fields if TreatBooleanFieldValuesAsNumeric flag is not enabled
                        if (!KSSyncEngine.Instance.TreatBooleanFieldValuesAsNumeric && null != metadata)
                        {
                            var metadataAttribute = metadata.Attributes[keyValue.Key] as KSObjectAttribute;
                            if (null != metadataAttribute)
                            {
                                KSObjectAttributeDataType dataType = metadataAttribute.DataType;
                                if (dataType.Equals(KSObjectAttributeDataType.Boolean))
                                {
                                    // Only the exact boxed long 1 maps to true; any other stored
                                    // value, such as 0L or an int 1, becomes false.
                                    value = keyValue.Value.Equals(1L) ? true : false;
                                }
                            }
                        }
                        sdkObjectRecord[keyValue.Key] = value;
                    }
                }
                object action = null;
                // Enum.TryParse accepts either a member name or its numeric string, and the true
                // argument makes name matching ignore case, so a stored number maps to the member
                // with that value.
                if (DictionaryUtility.TryGetValue(sdkObjectRecord.Data, KSDatabaseConstants.LordevelSyncChangeType, out action))
                {
                    if (Enum.TryParse(action.ToString(), true, out KSSDKObjectRecordAction actionType))
                    {
                        if (KSSDKObjectRecordAction.dontTrackIntermediateUpdates == actionType)
                        {
                            //convert dontTrackIntermediateUpdates to 0 - create, as the intermediate update on 
                            // a pending create for a server side object should be sent to server as create with the latest record data
                            DictionaryUtility.AddOrUpdateDictionary(sdkObjectRecord.Data, KSDatabaseConstants.LordevelSyncChangeType, 0L);
                        }
                    }
                }
                // Sets Action, checksum and RowId from the columns just copied; this must follow
                // the rewrite above so the rewritten change type is what lands in Action.
                sdkObjectRecord = ConfigureActionAndCheckSumForDatabaseRecord(sdkObjectRecord);

                if (sdkObjectRecord != null)
                {
                    sdkObjectRecordsToUpload.Add(sdkObjectRecord);
                }
            }
            return sdkObjectRecordsToUpload;
        }


        /// <summary>
        /// Moves three bookkeeping columns into typed properties. The change-type value is
        /// converted to int and cast to KSSDKObjectRecordAction. The checksum column becomes
        /// RecordMetadata.Checksum, or an empty string when absent. The replay sequence number
        /// becomes RowId.
        /// </summary>
        private static KSSDKObjectRecord ConfigureActionAndCheckSumForDatabaseRecord(KSSDKObjectRecord record)
        {
            var actionNum = record[KSDatabaseConstants.LordevelSyncChangeType];
            if (actionNum != null)
            {
                // Convert.ToInt32 on the string form, so a stored 2L becomes the action whose
                // value is 2; a non-numeric string throws FormatException here.
                var action = (KSSDKObjectRecordAction)Convert.ToInt32(actionNum.ToString());
                record.Action = action;
            }

            var checkSum = record[KSDatabaseConstants.LordevelSyncHashSum] != null ? record[KSDatabaseConstants.LordevelSyncHashSum].ToString() : string.Empty;
            record.RecordMetadata.Checksum = checkSum;

            // int.Parse throws on a value outside int range or not numeric; when the column is
            // absent RowId becomes int.MaxValue.
            var replaySeqNo = record[KSDatabaseConstants.ReplaySequenceNumber] != null ? int.Parse(record[KSDatabaseConstants.ReplaySequenceNumber].ToString()) : int.MaxValue;
            record.RecordMetadata.RowId = replaySeqNo;
            return record;
        }

        /// <summary>
        /// Logs the query and delegates, so the null-query and exception rules of
        /// ExecuteSelectQuery apply.
        /// </summary>
        internal static List<Dictionary<string, object>> GetRecordsFromDBForQuery(string query)
        {
            KSSyncLogger.Instance.LogDebug("get entity records from database for the query: " + query);
            return ExecuteSelectQuery(query);
        }

        /// <summary>
        /// Returns null, not an empty list, when rawQuery is null, and that case never reaches the
        /// database; callers must handle null results.
        /// </summary>
        internal static List<Dictionary<string, object>> ExecuteSelectQuery(string rawQuery)
        {
            List<Dictionary<string, object>> results = null;
            try
            {
                if (rawQuery != null)
                {
                    results = DatabaseAPI.ExecuteSelectQuery(rawQuery);
                }
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
            return results;
        }

        /// <summary>
        /// Like the other Execute wrappers below, this forwards to DatabaseAPI and rethrows
        /// DatabaseException as KSOfflineObjectsException with the same code, domain and message,
        /// keeping the original as inner exception.
        /// </summary>
        internal static List<Dictionary<string, object>> ExecuteSelectPreparedStatement(PreparedStatement preparedStatement)
        {
            try
            {
                return DatabaseAPI.ExecuteSelectPreparedStatement(preparedStatement);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        internal static void ExecuteQuery(string rawQuery)
        {
            try
            {
                DatabaseAPI.ExecuteQuery(rawQuery);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// Hands the whole list to DatabaseAPI in one transactional call, whereas ExecuteQueries
        /// below passes the list to the non-transaction variant.
        /// </summary>
        internal static void ExecuteQueriesAsTransaction(List<string> rawQueries)
        {
            try
            {
                DatabaseAPI.ExecuteQueriesAsTransaction(rawQueries);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }
        internal static void ExecutePreparedStatement(PreparedStatement preparedStatement)
        {
            try
            {
                DatabaseAPI.ExecutePreparedStatement(preparedStatement);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }
        internal static void ExecutePreparedStatementsAsTransaction(List<PreparedStatement> preparedStatements)
        {
            try
            {
                DatabaseAPI.ExecutePreparedStatementsAsTransaction(preparedStatements);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        internal static void ExecuteQueries(List<string> sqlStatements)
        {
            try
            {
                DatabaseAPI.ExecuteQueries(sqlStatements);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// Resolves the SQL table name for the given table type from the object's fully qualified
        /// name, orders the where map by the metadata, and runs an equality read against that
        /// table.
        /// </summary>
        internal static List<Dictionary<string, object>> GetRecordsInTableByWhereCondition(KSTableType tableType, Dictionary<string, object> whereConditionMap, KSObjectMetadata metadata)
        {
            try
            {
                string originalTableName = CommonUtils.GetSQLTableName(metadata.FullyQualifiedName, tableType);

                PreparedStatement preparedStatement = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(originalTableName, PreparedStatementBuilderType.Read)
                    .AddWhereConditionMap(CommonUtils.ConvertToOrderedKeyValuePairs(whereConditionMap, metadata))
                    .Build();

                return DatabaseAPI.ExecuteSelectPreparedStatement(preparedStatement);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// Counts rows by reading the "recordCount" column of the first result row. A null or empty
        /// result, or a row without that column, is logged and yields 0. A count of 0 therefore
        /// also covers those failure cases. Convert.ToInt32 throws if the count exceeds int range.
        /// </summary>
        internal static int GetNumberOfRecordsInTableByWhereClause(string tableName, string whereCondition)
        {
            var records = ExecuteSelectQuery(KSQueryGenerator.GetQueryForGettingTheNumberOfRowsInATable(tableName, whereCondition));
            if (records?.Count > 0)
            {
                object value;
                if (DictionaryUtility.TryGetValue(records[0], "recordCount", out value))
                {
                    return Convert.ToInt32(value);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Failed to get record count value with key recordCount");
                }
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("record count list is empty");
            }
            return 0;
        }
        /// <summary>
        /// Initializes the database with the given options first, so it also works before any
        /// earlier initialization, then lists and drops the tables. It returns true or throws;
        /// DatabaseException is rethrown under DropDbFailed, and other exceptions propagate as they
        /// are.
        /// </summary>
        internal static bool DropAllTables(Dictionary<string, object> options)
        {
            bool dbCleanedSuccessfully = false;
            try
            {
                InitializeDatabase(options);
                List<string> tableNames = GetAllTables();

                // Drop statements are only built when the listing returns at least two names; with
                // one or none, the "Zero tables" message is logged and success is still reported.
                if (tableNames.Count > 1)
                {
                    KSSyncLogger.Instance.LogInfo("Proceeding to DROP all table for given application with " + tableNames.Count + " tables");
                    List<string> queries = KSQueryGenerator.GetDropQueryForTables(tableNames);
                    DatabaseAPI.ExecuteQueries(queries);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Zero tables to drop");
                }
                dbCleanedSuccessfully = true;
            }
            catch (DatabaseException dbEx)
            {
                KSSyncLogger.Instance.LogError("Error while DROPPING Table: " + dbEx.Message);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.DropDbFailed, dbEx.Domain, dbEx.Message, dbEx);
            }
            return dbCleanedSuccessfully;
        }
        /// <summary>
        /// Lists table names by running the generator's listing query and reading the "name" column
        /// of each row. Rows without that column are logged and skipped. The value is cast with
        /// "as", so a non-string value is added as null.
        /// </summary>
        internal static List<string> GetAllTables()
        {
            List<Dictionary<string, object>> results = null;
            object tableName;
            List<string> tableNames;
            try
            {
                KSSyncLogger.Instance.LogInfo("Fetching all tables from the database");
                results = DatabaseAPI.ExecuteSelectQuery(KSQueryGenerator.GetSQLQueryForListingAllTables());
            }
            catch (DatabaseException e)
            {
                KSSyncLogger.Instance.LogError("Not able to get all table names from the database " + e.Message);
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
            tableNames = new List<string>();
            foreach (var record in results)
            {
                if (DictionaryUtility.TryGetValue(record, "name", out tableName))
                {
                    tableNames.Add((tableName as String));
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Failed to table name with key name");
                }
            }
            return tableNames;
        }

        /// <summary>
        /// Builds, but does not run, the statements that undo local changes for one object. With a
        /// non-empty key dictionary that passes ValidatePrimaryKeys, only the matching Original
        /// rows are read; with a null or empty dictionary every Original row is read. Each row then
        /// yields three statements. A KSOfflineObjectsException is logged and rethrown, a
        /// DatabaseException is wrapped with its own code, and any other exception becomes
        /// SyncGenericRollbackError.
        /// </summary>
        internal static List<PreparedStatement> BuildPreparedStatementsForRollbackForObject(KSSDKObject sdkObject, Dictionary<string, object> primaryKeyValueDictionary)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statements for rollback on SDK object : " + sdkObject.Name);
            var preparedStatements = new List<PreparedStatement>();

            try
            {
                var metadata = sdkObject.Metadata;
                var tableName = CommonUtils.GetSQLTableName(metadata.FullyQualifiedName, KSTableType.Original);
                PreparedStatement preparedStatementForFetchingRecordsInTable = null;
                if (DictionaryUtility.IsNonEmptyDictionary(primaryKeyValueDictionary))
                {
                    if (primaryKeyValueDictionary.ValidatePrimaryKeys(metadata))
                    {
                        KSSyncLogger.Instance.LogInfo("Primarykeys validation successful");
                        // The key map is converted into ordered key-value pairs using the metadata
                        // before it becomes the where condition of the Original read.
                        var mapWithSelectedCriteria = CommonUtils.ConvertToOrderedKeyValuePairs(primaryKeyValueDictionary, metadata);
                        preparedStatementForFetchingRecordsInTable = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Read)
                        .AddWhereConditionMap(mapWithSelectedCriteria)
                        .Build();
                    }

                }

                else
                {
                    preparedStatementForFetchingRecordsInTable = BuildPreparedStatementForFetchingAllRecordsInTable(tableName);
                }

                var recordsToRollback = DatabaseAPI.ExecuteSelectPreparedStatement(preparedStatementForFetchingRecordsInTable);

                // Only a targeted rollback with no Original row is an error; rolling back a whole
                // object whose Original table is empty returns an empty list.
                if (recordsToRollback.Count == 0 && primaryKeyValueDictionary != null && primaryKeyValueDictionary.Count != 0)
                {
                    string errorMessage = " Rollback cannot be performed on the object " + sdkObject.Name + " as the primary key value does not exist";
                    KSSyncLogger.Instance.LogError(errorMessage);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericRollbackError, "OfflineObjectsError", "An error occurred while trying to perform rollback" + errorMessage);
                }

                foreach (var record in recordsToRollback)
                {
                    // Each Original row contributes a delete from Original, a delete from History
                    // and one Main restore statement, in that order.
                    preparedStatements.AddRange(BuildPreparedStatementsToRollbackAllTables(record, sdkObject));
                }
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Building prepared statements for rollback on object : " + sdkObject.Name + " failed with error: " + e.Message);
                throw e;
            }
            catch (DatabaseException databseEx)
            {
                KSSyncLogger.Instance.LogError("Building prepared statements for rollback on object : " + sdkObject.Name + " failed with error: " + databseEx.Message);
                throw new KSOfflineObjectsException(databseEx.ErrorCode, databseEx.Domain, databseEx.Message, databseEx);
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("Building prepared statements for rollback on object : " + sdkObject.Name + " failed with error: " + exception.Message);
                //wrap regular exceptions under the rollback failed error code
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericRollbackError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred while trying to perform rollback", "Error while buildPreparedStatementsForRollbackForObject"), exception);
            }


            KSSyncLogger.Instance.LogDebug("Building prepared statements for rollback on object : " + sdkObject.Name + " is successful");
            return preparedStatements;
        }

        /// <summary>
        /// Builds a read without a where condition, so it selects every row of the given table.
        /// </summary>
        internal static PreparedStatement BuildPreparedStatementForFetchingAllRecordsInTable(string tableName)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statement for fetching all records in the table " + tableName);
            try
            {
                return PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Read)
                .Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.Message, databaseEx);
            }
        }
        /// <summary>
        /// Produces the three rollback statements for one Original row. The row is deleted from
        /// Original, every History row with the same key values is deleted, and then Main is
        /// restored according to the change type stored in the Original row. The Main table name
        /// used here is the fully qualified object name itself.
        /// </summary>
        static List<PreparedStatement> BuildPreparedStatementsToRollbackAllTables(Dictionary<string, object> recordInOriginalTable, KSSDKObject sdkObject)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statements to rollback all tables on object : " + sdkObject.Name);
            var preparedStatements = new List<PreparedStatement>();
            var objectMetadata = sdkObject.Metadata;
            var fullyQualifiedObjectName = objectMetadata.FullyQualifiedName;
            var originalTableName = CommonUtils.GetSQLTableName(fullyQualifiedObjectName, KSTableType.Original);
            var historyTableName = CommonUtils.GetSQLTableName(fullyQualifiedObjectName, KSTableType.History);

            // Both deletes take their key values from the Original row, so they match only on
            // primary-key columns, not on row ids.
            preparedStatements.Add(BuildPreparedStatementForDeletingGivenRecordInTable(originalTableName, recordInOriginalTable, objectMetadata));
            preparedStatements.Add(BuildPreparedStatementForDeletingGivenRecordInTable(historyTableName, recordInOriginalTable, objectMetadata));

            object action;
            DictionaryUtility.TryGetValue(recordInOriginalTable, KSDatabaseConstants.LordevelSyncChangeType, out action);
            // Enum.TryParse here is case-sensitive and accepts numeric strings, such as a stored 1
            // read back as "1".
            Enum.TryParse(action.ToString(), out KSSDKObjectRecordAction actionType);
            // Removes the session number and change-type columns from the caller's dictionary
            // before it becomes the Main insert image; the Original row dictionary is changed in
            // place.
            recordInOriginalTable.Remove(KSDatabaseConstants.UploadSessionNumber);
            recordInOriginalTable.Remove(KSDatabaseConstants.LordevelSyncChangeType);

            preparedStatements.Add(BuildPreparedStatementFromActionTypeForRollback(recordInOriginalTable, objectMetadata, actionType, fullyQualifiedObjectName));
            KSSyncLogger.Instance.LogDebug("Building prepared statement to rollback all tables on object : " + sdkObject.Name + " is successful ");
            return preparedStatements;
        }

        /// <summary>
        /// Builds a delete whose where clause holds only the object's primary-key columns taken
        /// from the record. A key missing from the record is logged and left out of the where
        /// clause. For example, with key {id, region} and a record holding only id=5, the delete
        /// matches every row with id=5.
        /// </summary>
        static PreparedStatement BuildPreparedStatementForDeletingGivenRecordInTable(string tableName, Dictionary<string, object> record, KSObjectMetadata objectMetadata)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statement for deleting given record in table : " + tableName);
            var primaryKeys = objectMetadata.PrimaryKey.KeyNames;
            var primaryKeysWithValues = new Dictionary<string, object>();

            foreach (var key in primaryKeys)
            {
                object value;
                if (DictionaryUtility.TryGetValue(record, key, out value))
                {
                    primaryKeysWithValues.Add(key, value);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Failed to get primary key " + key + " from primary key attributes");
                }
            }

            var whereConditionMap = CommonUtils.ConvertToOrderedKeyValuePairs(primaryKeysWithValues, objectMetadata);

            try
            {
                return PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Delete)
                    .AddWhereConditionMap(whereConditionMap)
                    .Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.Message, databaseEx);
            }
        }

        /**
        *This method is used to return List of KSSDKObject's with Deffered action are removed and only latest record from
        *history is send in case of intermittent updates.
        */
        internal static List<KSSDKObject> GetDeltaChangesToUpload(List<KSSDKObject> sdkObjects, KSUploadBatchParams uploadBatchParams)
        {
            // Reloads each object's records with its next batch of History changes, after first
            // clearing the records it already held. Rows are picked by replay sequence number
            // greater than LastRSNOfPreviousBatch and at most LastRSNOfUploadPayload, excluding
            // deferred action codes. The limit is UploadBatchSize per object. With 100, 250 and
            // 50, at most 50 rows with numbers in (100, 250] are read. The same object instances
            // are returned in input order.
            var deltaWithFilteredRecords = new List<KSSDKObject>(KSConstants.CollectionDefaultCapacity);
            foreach (var sdkObject in sdkObjects)
            {
                sdkObject.RemoveAllRecords();
                string sqlTableName = KSQueryGenerator.GetTableNameforSql(sdkObject.Metadata, KSTableType.History);
                try
                {
                    BasePreparedStatementBuilder builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(sqlTableName, PreparedStatementBuilderType.Read);

                    string lowerLimitRSN = uploadBatchParams.LastRSNOfPreviousBatch.ToString();
                    string upperLimitRSN = uploadBatchParams.LastRSNOfUploadPayload.ToString();
                    string batchSize = uploadBatchParams.UploadBatchSize.ToString();

                    // The where clause is built as text from the numeric batch bounds and the
                    // deferred codes string, which is wrapped in one pair of quotes inside NOT IN;
                    // the limit clause is appended to the same text.
                    string whereCondition = KSDatabaseConstants.ReplaySequenceNumber + " > " + lowerLimitRSN + " and " + KSDatabaseConstants.ReplaySequenceNumber + " <= " + upperLimitRSN + " and " + KSDatabaseConstants.LordevelSyncChangeType + " NOT IN ('" + KSMarkForUploadUtils.GetDefferedActionCodesAsString() + "') "
                         + " limit " + batchSize;
                    var deltaRecords = ExecuteSelectPreparedStatement(builder.AddWhereConditionAsString(whereCondition).Build());

                    // Passing the object enables the boolean conversion and turns
                    // dontTrackIntermediateUpdates into a create before the records are attached.
                    var filteredDeltaRecords = RecordsFromRecordsDictToUpload(deltaRecords, sdkObject);
                    sdkObject.AddRecords(filteredDeltaRecords);
                    deltaWithFilteredRecords.Add(sdkObject);
                }
                catch (DatabaseException databaseExp)
                {
                    throw new KSOfflineObjectsException(databaseExp.ErrorCode, databaseExp.Domain, databaseExp.ToString(), databaseExp);
                }
            }
            return deltaWithFilteredRecords;
        }

        /// <summary>
        /// Chooses the Main restore statement from the stored change type; tableName is the Main
        /// table here. Creates, including deferred creates, had no earlier Main row, so the row is
        /// deleted. Updates, partial updates, deletes and their deferred variants are undone by
        /// writing the Original image back with InsertOrReplace. Any other action, such as
        /// dontTrackIntermediateUpdates, throws SyncGenericRollbackError.
        /// </summary>
        static PreparedStatement BuildPreparedStatementFromActionTypeForRollback(Dictionary<string, object> record, KSObjectMetadata objectMetadata, KSSDKObjectRecordAction actionType, string tableName)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statement for action type : " + actionType + " for table : " + tableName);
            PreparedStatement preparedStatement = null;
            switch (actionType)
            {
                case KSSDKObjectRecordAction.create:
                    /**
                     * Intermediate create record can stay if rollback is not performed.
                     * As the record is deleted from original table, there is no issue.
                     */
                case KSSDKObjectRecordAction.deferredcreate:

                    preparedStatement = BuildPreparedStatementForDeletingGivenRecordInTable(tableName, record, objectMetadata);
                    break;
                case KSSDKObjectRecordAction.update:
                case KSSDKObjectRecordAction.partialupdate:
                case KSSDKObjectRecordAction.delete:
                case KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates:
                    /**
                     * Intermediate update here can be applied only if the status of the record in history is other than dont track ie.,failed or success.
                     * In such cases, eiether we should roll them back to the failed record or restore back to orginial state.
                     * To make it simple, let's update the record so that the record is in prestine state.
                     * It's perfectly okay on the case where multiple histroy records are there.
                     */
                case KSSDKObjectRecordAction.deferredupdate:
                   /**
                    * Intermediate delete here can be applied only if the status of the record in history is other than dont track ie.,failed or success.
                    * In such cases, eiether we should roll them back to the failed record or restore back to orginial state.
                    * To make it simple, let's update the record so that the record is in prestine state.
                    * It's perfectly okay on the case where multiple histroy records are there.
                    */
                case KSSDKObjectRecordAction.deferreddelete:

                    // Updates and deletes are undone by inserting the Original image back into the
                    // main table; InsertOrReplace replaces any existing row with the same key.
                    var mapWithSelectedValuesForRecord = CommonUtils.ConvertToOrderedKeyValuePairs(record, objectMetadata);
                    try
                    {
                        preparedStatement = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.InsertOrReplace)
                                                    .AddInsertValuesMap(mapWithSelectedValuesForRecord)
                                                    .Build();
                    }
                    catch (DatabaseException databaseEx)
                    {
                        throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.Message);
                    }
                    break;
                default:
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericRollbackError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred while trying to perform rollback", "Invalid action type received"));
            }

            return preparedStatement;
        }

        /**
        * Creates sql statements for the offline object
        * <p>
        * Generates the sql statements for the offline object
        * to be able to persist in local database. </p>
        * 
        * @param sdkObjects
        */
        internal static void PersistChangesOfObjectsAndDeltaContext(List<KSSDKObject> sdkObjects)
        {
            // Writes each object's pending data statements, one ExecutePreparedStatements call per
            // object in list order, and logs the elapsed time. Any exception, including an already
            // wrapped one, is rewrapped as SyncGenericError with the original message appended.
            var perfStartTime = (ulong)DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogTrace("Persisting the changes");
            try
            {
                foreach (var sdkObject in sdkObjects)
                {
                    ExecuteDataSQLStatementsForObjectAndDeltaContext(sdkObject);
                }
            }
            catch (Exception e)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error has occurred in the sync layer", "persistChangesOfObjectsAndDeltaContext has failed with message " + e.Message), e);
            }
            KSSyncLogger.Instance.LogTrace("Persist Changes Done : " + PerformanceUtils.GetElapsedTimeSince(perfStartTime) + " ms");
        }

        /// <summary>
        /// The statements come from KSSQLQueryCreator and are run directly through the wrapper,
        /// which converts DatabaseException.
        /// </summary>
        static void ExecuteDataSQLStatementsForObjectAndDeltaContext(KSSDKObject sdkObject)
        {
            ExecutePreparedStatements(KSSQLQueryCreator.GetSQLDataPreparedStatementsForObject(sdkObject));
        }

        /**
        * Removes the download responses of the sdkObject records
        * which need to be uploaded again
        * <p>
        * Since there are records in history which refer an existing
        * record either adds or removes the response based on the situation.
        * </p>
        * 
        * @param sdkObjectRecords
        * @return
        * @throws KSOfflineObjectsException
        */
        internal static List<KSSDKObjectRecord> HandleRecordsWithPendingEditsFromDownloadResponseAndReturnRemainingRecords(List<KSSDKObjectRecord> sdkObjectRecords)
        {
            // Separates downloaded records that collide with local edits. Each record's key is
            // looked up in History ordered by replay sequence number, and in Original when History
            // has none. A record found in either table is applied through
            // HandleRecordWithPendingEdit right away and removed from the returned list. The list
            // is a copy, so the caller's list is left unchanged.
            KSSyncLogger.Instance.LogDebug("remove the records to persist in download response if there is any edit in history table for that edit");
            var sortMapForRSN = new Dictionary<string, object>();
            sortMapForRSN.Add("replaysequencenumber", "ASC");

            List<KSSDKObjectRecord> remainingRecords = new List<KSSDKObjectRecord>(sdkObjectRecords);
            try
            {
                foreach (KSSDKObjectRecord sdkObjectRecord in sdkObjectRecords)
                {
                    var primaryKeyValueDictionary = sdkObjectRecord.GetPrimaryKeyValueDictionaryOfRecord(sdkObjectRecord.ParentObject.Metadata.PrimaryKey.KeyNames);
                    var builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(CommonUtils.GetSQLTableName(sdkObjectRecord.ParentObject.Metadata.FullyQualifiedName, KSTableType.History), PreparedStatementBuilderType.Read);
                    var pkMap = CommonUtils.ConvertToOrderedKeyValuePairs(primaryKeyValueDictionary, sdkObjectRecord.ParentObject.Metadata);
                    // Validation is skipped only for this History read; the Original read below
                    // uses a fresh builder without that setting.
                    builder.SetSkipValidation();
                    var results = DatabaseAPI.ExecuteSelectPreparedStatement(builder
                                                                                .AddWhereConditionMap(pkMap)
                                                                                .AddOrderByMap(new List<Dictionary<string, object>>() { sortMapForRSN })
                                                                                .Build());

                    //If there is no PK found in history table then it must be persisted to the original table so find and see if there is a record in original table
                    if (results.Count == 0)
                    {
                        builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(CommonUtils.GetSQLTableName(sdkObjectRecord.ParentObject.Metadata.FullyQualifiedName, KSTableType.Original), PreparedStatementBuilderType.Read);
                        results = DatabaseAPI.ExecuteSelectPreparedStatement(builder.AddWhereConditionMap(pkMap).Build());
                    }

                    if (results.Count > 0)
                    {
                        HandleRecordWithPendingEdit(sdkObjectRecord);
                        remainingRecords.Remove(sdkObjectRecord);
                    }
                }
            }
            catch (DatabaseException dbEx)
            {
                throw new KSOfflineObjectsException(dbEx.ErrorCode, dbEx.Domain, dbEx.Message, dbEx);
            }

            return remainingRecords;
        }

        /// <summary>
        /// Applies a downloaded record that has pending local edits without overwriting the local
        /// Main row. The server image is stored in Original, and the server checksum is written
        /// into every Main and History row with that key. The Main update, History update and
        /// Original insert run together in one ExecutePreparedStatements call, in that order.
        /// </summary>
        internal static void HandleRecordWithPendingEdit(KSSDKObjectRecord sdkObjectRecord)
        {
            try
            {
                //1. insert original-image of the record into Original table
                PreparedStatement insertPreparedStatement = null;
                // A server delete is stored in Original with action create, anything else with
                // update; a later rollback therefore deletes the Main row for the former and
                // restores Main from this image for the latter.
                if (sdkObjectRecord.Action == KSSDKObjectRecordAction.delete)
                {
                    // The insert helper writes the change type and checksum into the record's own
                    // Data dictionary, so the downloaded record is changed in place.
                    insertPreparedStatement = GetInsertPreparedStatementForOriginal(sdkObjectRecord, KSSDKObjectRecordAction.create);
                }
                else
                {
                    insertPreparedStatement = GetInsertPreparedStatementForOriginal(sdkObjectRecord, KSSDKObjectRecordAction.update);
                }

                var metadata = sdkObjectRecord.ParentObject.Metadata;
                var updateDictionaryMap = CommonUtils.ConvertToOrderedKeyValuePairs(new Dictionary<string, object>()
                                                                                                {
                                                                                                   { KSDatabaseConstants.LordevelSyncHashSum ,sdkObjectRecord.Checksum}
                                                                                                }, metadata);

                var whereConditionMap = CommonUtils.ConvertToOrderedKeyValuePairs(sdkObjectRecord.GetPrimaryKeyValueDictionaryOfRecord(sdkObjectRecord.ParentObject.Metadata.PrimaryKey.KeyNames), metadata);

                //2. update the checksum of the record in History table
                var preparedStatementToUpdateHistory = GetUpdatePreparedStatementWithWhereCondition(metadata, KSTableType.History,
                                                                                                    updateDictionaryMap, whereConditionMap);
                //3. update the checksum of the record in Main table
                var preparedStatementToUpdateMain = GetUpdatePreparedStatementWithWhereCondition(metadata, KSTableType.Main,
                                                                                                    updateDictionaryMap, whereConditionMap);

                List<PreparedStatement> preparedStatementsToExecute = new List<PreparedStatement>();
                preparedStatementsToExecute.Add(preparedStatementToUpdateMain);
                preparedStatementsToExecute.Add(preparedStatementToUpdateHistory);
                preparedStatementsToExecute.Add(insertPreparedStatement);
                DatabaseAPI.ExecutePreparedStatements(preparedStatementsToExecute);
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, "OfflineObjectsError", databaseEx.Message, databaseEx);
            }
        }

        /**
             * If the upload is successful then check if there is
             * any edit in history table, if there is only set
             * status of the recently uploaded record
             * else remove the record from history and original table
             * because there are no chages happened since then and insert
             * original-image of the record into main table
             * else
             * insert original-image of the record into Original table
             * and update record in main table with record-image as given from server
             * in response.
             * 
             * If the upload is failed for the record then check if
             * there are any edits in the history table.
             * If there are any I mean the same record, not other
             * then mark the status as failed, or
             * else remove the record from main & origianl tables.
             * 
             * in all cases handle history table as is.
             * some cases we have to remove the successful recods form history
             * and some cases as is.
             * @param uploadResponseObjects 
             * @throws KSOfflineObjectsException
             */

        //list of sdkobject records
        internal static void PersistUploadResponseForObjects(List<KSSDKObject> uploadResponseObjects)
        {
            // Applies upload results per primary key. Objects are first reordered by
            // TopologicalSort, which puts children before parents. For each key in
            // SetOfPrimaryKeyValuePairs the statements are collected and run as one transaction,
            // then the list is cleared. A failure stops processing, and the transactions for
            // earlier keys have already run. Only DatabaseException is converted; other exceptions
            // propagate unchanged.
            uploadResponseObjects = TopologicalSort(uploadResponseObjects);
            try
            {
                KSSyncLogger.Instance.LogDebug("persistUploadResponseForObjects has been started with list of objects " + uploadResponseObjects.ToString());
                var statements = new List<PreparedStatement>(KSConstants.CollectionDefaultCapacity);
                foreach (KSSDKObject responseObject in uploadResponseObjects)
                {
                    foreach (JObject pkKeyValuePair in responseObject.SetOfPrimaryKeyValuePairs)
                    {
                        var pkValuePair = new Dictionary<string, object>();
                        foreach (KeyValuePair<string, JToken> pkValue in pkKeyValuePair)
                        {
                            // Values stay JToken instances and are not converted to CLR types
                            // before they reach the filter and the statement builders.
                            pkValuePair.Add(pkValue.Key, pkValue.Value);
                        }

                        /**
                         * Filter out the response based on the given record.
                         * */
                        var filter = new KSUploadResponseRecordsFilter(responseObject.Records, pkValuePair);
                        var latestSuccessRecord = filter.LatestSuccessRecord;
                        var latestSuccessRecordRowId = filter.LatestSuccessRecordRowId;
                        KSSyncLogger.Instance.LogDebug("Filtered the records with given primary-key value " + pkKeyValuePair + " has latestSuccessRecord  with rowId is " + latestSuccessRecordRowId);
                        // A rowId of -1 or no successful record means nothing for this key
                        // uploaded successfully, so History, Original and Main are left as they
                        // are; only the child key update below can still apply.
                        if (-1 != latestSuccessRecordRowId && null != latestSuccessRecord)
                        {
                            var whereMapWithFilterPK = CommonUtils.ConvertToOrderedKeyValuePairs(filter.PrimaryKeyValuePair, latestSuccessRecord.ParentObject.Metadata);
                            var sdkObjectPkKeyValueToUpdate = CommonUtils.ConvertToOrderedKeyValuePairs(pkValuePair, latestSuccessRecord.ParentObject.Metadata);
                            // With a server-generated key, filter.PrimaryKeyValuePair holds the
                            // local key value and pkValuePair the server value; rows matched on
                            // the local key get the server key.
                            if (filter.IsAutoGeneratedPKValueAvailable)
                            {
                                var preparedStatementForAutoGenKeys = UpdateTheAutoGenPkInGivenObject(responseObject, whereMapWithFilterPK, sdkObjectPkKeyValueToUpdate);
                                // The Main action is keyed on the local key value, and index 0 of
                                // the helper's list, which is the Main key update, is dropped so
                                // Main is changed only by this action; the History and Original
                                // key updates remain.
                                statements.Add(KSQueryGenerator.GetPreparedStatementToPerformActionOnMainTable(latestSuccessRecord, filter.PrimaryKeyValuePair));
                                preparedStatementForAutoGenKeys.RemoveAt(0);
                                statements.AddRange(preparedStatementForAutoGenKeys);
                            }

                            List<Dictionary<string, object>> pendingHistoryRecords;
                            if (filter.IsAutoGeneratedPKValueAvailable)
                            {
                                // This select runs now, while the key updates above are only
                                // queued, so pending History rows still carry the local key; the
                                // server key is tried only when none are found.
                                pendingHistoryRecords = GetTheListOfRecordsEditedInHistoryForGivenRowIDAndPK(filter.PrimaryKeyValuePair, filter.LatestSuccessRecordRowId, responseObject);
                                if (pendingHistoryRecords.Count == 0)
                                {
                                    pendingHistoryRecords = GetTheListOfRecordsEditedInHistoryForGivenRowIDAndPK(pkValuePair, filter.LatestSuccessRecordRowId, responseObject);
                                }
                            }
                            else
                            {

                                pendingHistoryRecords = GetTheListOfRecordsEditedInHistoryForGivenRowIDAndPK(pkValuePair, filter.LatestSuccessRecordRowId, responseObject);
                            }
                            //4. delete record from History table where record digest number is equal or less than medata digest number
                            statements.Add(GetDeletePreparedStatementForHistory(pkValuePair, filter.LatestSuccessRecordRowId, responseObject));
                            // No newer History rows means the record is settled: its Original row
                            // is removed, and Main is updated from the response here only when the
                            // key was not server-generated, since that case already queued its
                            // Main action.
                            if (pendingHistoryRecords.Count == 0)
                            {
                                KSSyncLogger.Instance.LogDebug("no pending edits in history table for the given record with primary-key value pair " + filter.PrimaryKeyValuePair);
                                //5. delete record from Original table
                                statements.Add(GetDeletePreparedStatementForOriginal(responseObject, sdkObjectPkKeyValueToUpdate));

                                //6. insert where the pk are sent for deletion into Main table
                                // Here the record is deleted and hence latestRecord doesn't have any value,so we have to use all pkValues
                                if (!filter.IsAutoGeneratedPKValueAvailable)
                                {
                                    statements.Add(KSQueryGenerator.GetPreparedStatementToPerformActionOnMainTable(latestSuccessRecord, pkValuePair));
                                }
                            }
                            else
                            {
                                KSSyncLogger.Instance.LogDebug("there are pending edits or failed records in history table for the record with primary-key value pair " + filter.PrimaryKeyValuePair);
                                //5. insert record-image from History table to Original table
                                statements.Add(GetInsertPreparedStatementForOriginal(filter.LatestSuccessRecord, pendingHistoryRecords[0][KSDatabaseConstants.LordevelSyncChangeType]));

                                //6. update the checksum in the record in history & main table
                                var sqlMainUpdateMap = CommonUtils.ConvertToOrderedKeyValuePairs(GetListOfPKValuePairAndChecksumToUpdateInMainAndHistory(pkValuePair, filter.LatestSuccessRecord.Checksum), responseObject.Metadata);
                                // Update in History
                                statements.Add(GetUpdatePreparedStatementForHistory(responseObject, pkValuePair, filter.LatestSuccessRecordRowId, sqlMainUpdateMap));
                                //update in main
                                statements.Add(GetUpdatePreparedStatementWithWhereCondition(responseObject.Metadata, KSTableType.Main, sqlMainUpdateMap, sdkObjectPkKeyValueToUpdate));
                            }
                        }
                        //Update the Children's FKs if there is any auto generated PKs
                        if (filter.IsAutoGeneratedPKValueAvailable)
                        {
                            KSSyncLogger.Instance.LogDebug(@"there is an auto-generated pk value pair, so child tables needs to be updated with auto-gen key value from server");
                            statements.AddRange(GetPreparedStatementsForUpdatingFKsInChildTablesForAutoGeneratedPKsInParent(responseObject.Metadata, filter.PrimaryKeyValuePair, pkValuePair));
                        }

                        // Key updates, cleanup and child updates for this one key commit together;
                        // the list is then cleared so the next key starts with an empty batch.
                        DatabaseAPI.ExecutePreparedStatementsAsTransaction(statements);
                        KSSyncLogger.Instance.LogDebug("PreparedStatements are executed successfully for the record with pk " + filter.PrimaryKeyValuePair);
                        statements.Clear();
                    } // end pk value pair loop
                }
                KSSyncLogger.Instance.LogDebug("persistUploadResponseForObjects has been ended with given list of objects ");
            }
            catch (DatabaseException databaseEx)
            {
                // The message uses ToString of the database exception, which includes its type and
                // stack text, not just Message.
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        // Replace with auto-gen keys
        static List<PreparedStatement> UpdateTheAutoGenPkInGivenObject(KSSDKObject sdkObject, List<OrderedDictionary> whereDictionaryForAutoGen, List<OrderedDictionary> updateDictionaryForAutoGen)
        {
            // The order Main, History, Original is relied on by the caller, which removes index 0
            // to drop the Main update.
            var preparedStatements = new List<PreparedStatement>(KSConstants.CollectionDefaultCapacity)
            {
                // Update in Main
                GetUpdatePreparedStatementWithWhereCondition(sdkObject.Metadata, KSTableType.Main, updateDictionaryForAutoGen, whereDictionaryForAutoGen),
                // Update in History
                GetUpdatePreparedStatementWithWhereCondition(sdkObject.Metadata, KSTableType.History, updateDictionaryForAutoGen, whereDictionaryForAutoGen),
                // Update in Original
                GetUpdatePreparedStatementWithWhereCondition(sdkObject.Metadata, KSTableType.Original, updateDictionaryForAutoGen, whereDictionaryForAutoGen)
            };
            return preparedStatements;
        }

        /// <summary>
        /// Reads History rows with the given key values and a replay sequence number greater than
        /// the given row id, oldest first.
        /// </summary>
        static List<Dictionary<string, object>> GetTheListOfRecordsEditedInHistoryForGivenRowIDAndPK(Dictionary<string, object> primaryKeyValuePair, int latestSuccessRecordRowId, KSSDKObject sdkObject)
        {
            try
            {
                return DatabaseAPI.ExecuteSelectPreparedStatement(GetSelectPreparedStatementForATableGivenPKsRowIDAndOperation(primaryKeyValuePair, CommonUtils.GetSQLTableName(sdkObject.Metadata.FullyQualifiedName, KSTableType.History), latestSuccessRecordRowId, GreaterThan));
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }
        /// <summary>
        /// Builds a read with validation skipped. Its where text comes from KSQueryGenerator and
        /// combines the key columns with a row-id comparison using the given operator. Results are
        /// ordered by replaysequencenumber ascending.
        /// </summary>
        static PreparedStatement GetSelectPreparedStatementForATableGivenPKsRowIDAndOperation(Dictionary<string, object> primaryKeyValuePair, string tableName, int rowId, string operation)
        {
            try
            {
                var builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Read);
                var sortMapForRSN = new Dictionary<string, object>(KSConstants.CollectionDefaultCapacity);
                sortMapForRSN.Add("replaysequencenumber", "ASC");
                builder.SetSkipValidation();
                return builder
                        .AddWhereConditionAsString(KSQueryGenerator.BuildWhereConditionForGivenColumnsWithRowIdAndOperationAsCriteria(primaryKeyValuePair, rowId, operation))
                        .AddOrderByMap(new List<Dictionary<string, object>>() { sortMapForRSN })
                        .Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        /// <summary>
        /// Uses the less-or-equal operator, so it targets History rows up to and including the
        /// successful row for that key.
        /// </summary>
        static PreparedStatement GetDeletePreparedStatementForHistory(Dictionary<string, object> primaryKeyValuePair, int latestSuccessRecordRowId, KSSDKObject sdkObject)
        {
            return GetDeletePreparedStatementForATableGivenPKsRowIDAndOperation(primaryKeyValuePair, CommonUtils.GetSQLTableName(sdkObject.Metadata.FullyQualifiedName, KSTableType.History), latestSuccessRecordRowId, LessThanOrEqualTo);
        }
        /// <summary>
        /// The builder is fetched outside the try, but GetDeleteBuilderForGivenTableName already
        /// converts its own DatabaseException.
        /// </summary>
        static PreparedStatement GetDeletePreparedStatementForATableGivenPKsRowIDAndOperation(Dictionary<string, object> primaryKeyValuePair, string tableName, int rowId, string operation)
        {
            BasePreparedStatementBuilder deleteBuilderForGivenTableName = GetDeleteBuilderForGivenTableName(tableName);
            string whereCondition = KSQueryGenerator.BuildWhereConditionForGivenColumnsWithRowIdAndOperationAsCriteria(primaryKeyValuePair, rowId, operation);
            try
            {
                return deleteBuilderForGivenTableName.AddWhereConditionAsString(whereCondition).Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        static BasePreparedStatementBuilder GetDeleteBuilderForGivenTableName(string tableName)
        {
            try
            {
                return PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Delete);
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        /// <summary>
        /// Deletes the Original row matching the ordered key map, which the upload path builds from
        /// the server key values.
        /// </summary>
        static PreparedStatement GetDeletePreparedStatementForOriginal(KSSDKObject sdkObject, List<OrderedDictionary> whereConditionDictionary)
        {
            try
            {
                return GetDeleteBuilderForGivenTableName(CommonUtils.GetSQLTableName(sdkObject.Metadata.FullyQualifiedName, KSTableType.Original)).AddWhereConditionMap(whereConditionDictionary).Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        /// <summary>
        /// Builds an update on the table of the given type that sets the update map where the where
        /// map matches. A DatabaseException is rethrown with the domain "OfflineObjectsError"
        /// rather than the exception's own domain.
        /// </summary>
        internal static PreparedStatement GetUpdatePreparedStatementWithWhereCondition(KSObjectMetadata objectMetadata, KSTableType tableType, List<OrderedDictionary> updateDictionary, List<OrderedDictionary> whereConditionDictionary)
        {
            try
            {
                return GetUpdateBuilderForGivenTableName(CommonUtils.GetSQLTableName(objectMetadata.FullyQualifiedName, tableType)).AddUpdateColumnsMap(updateDictionary).AddWhereConditionMap(whereConditionDictionary).Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, "OfflineObjectsError", databaseEx.Message, databaseEx);
            }
        }
        /*
       * Places the record back into original with passed action type
       */
        static PreparedStatement GetInsertPreparedStatementForOriginal(KSSDKObjectRecord sdkObjectRecord, object actionType)
        {
            // Writes the given change type and the record's metadata checksum into the record's
            // Data, changing the caller's record, then uses the whole data map as an
            // InsertOrReplace image for Original, so an existing row with the same key is
            // replaced.
            var recordData = sdkObjectRecord.Data;
            DictionaryUtility.AddOrUpdateDictionary(recordData, KSDatabaseConstants.LordevelSyncChangeType, actionType);
            DictionaryUtility.AddOrUpdateDictionary(recordData, KSDatabaseConstants.LordevelSyncHashSum, sdkObjectRecord.RecordMetadata.Checksum);
            var insertValuesMap = CommonUtils.ConvertToOrderedKeyValuePairs(recordData, sdkObjectRecord.ParentObject.Metadata);

            try
            {
                return PreparedStatementBuilderFactory.GetPreparedStatementForTableName(CommonUtils.GetSQLTableName(sdkObjectRecord.ParentObject.Metadata.FullyQualifiedName, KSTableType.Original), PreparedStatementBuilderType.InsertOrReplace)
                        .AddInsertValuesMap(insertValuesMap)
                        .Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        /// <summary>
        /// Creates an Update builder for the table; DatabaseException is rethrown with domain
        /// "OfflineObjectsError".
        /// </summary>
        static BasePreparedStatementBuilder GetUpdateBuilderForGivenTableName(string tableName)
        {
            try
            {
                return PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Update);
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, "OfflineObjectsError", databaseEx.Message, databaseEx);
            }
        }

        /// <summary>
        /// Updates History rows for the key whose replay sequence number is greater than the
        /// successful row id, leaving that row and older ones untouched.
        /// </summary>
        static PreparedStatement GetUpdatePreparedStatementForHistory(KSSDKObject sdkObject, Dictionary<string, object> primaryKeyValuePair, int latestSuccessRowId, List<OrderedDictionary> updateMap)
        {
            try
            {
                return GetUpdateBuilderForGivenTableName(CommonUtils.GetSQLTableName(sdkObject.Metadata.FullyQualifiedName, KSTableType.History))
                        .AddUpdateColumnsMap(updateMap)
                        .AddWhereConditionAsString(KSQueryGenerator.BuildWhereConditionForGivenColumnsWithRowIdAndOperationAsCriteria(primaryKeyValuePair, latestSuccessRowId, GreaterThan))
                        .Build();
            }
            catch (DatabaseException databaseEx)
            {
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.ToString(), databaseEx);
            }
        }

        /// <summary>
        /// Propagates a parent key change to child foreign keys. Each relationship is read by
        /// direction: for OneToMany the target is the child, for ManyToOne the source is. The old
        /// and new parent values are mapped onto the child's key columns, and when both maps are
        /// non-empty the child's Main, Original and History rows are updated. The new values then
        /// recurse to the child's own children.
        /// </summary>
        static List<PreparedStatement> GetPreparedStatementsForUpdatingFKsInChildTablesForAutoGeneratedPKsInParent(KSObjectMetadata objectMetadata, Dictionary<string, object> autoGenPrimaryKeyValue, Dictionary<string, object> updatedPrimaryKeyValueFromServer)
        {
            KSSyncLogger.Instance.LogDebug("updating the child tables with AutoGenerated value ");
            var preparedStatements = new List<PreparedStatement>(KSConstants.CollectionDefaultCapacity);

            List<KSRelationship> relationships = objectMetadata.ChildRelationships;

            HashSet<KSObjectAttribute> childKeys = null;
            HashSet<KSObjectAttribute> parentKeys = null;
            KSObjectMetadata childMetadata = null;

            for (int i = 0; i < relationships.Count; i++)
            {
                var relation = relationships[i];

                if (relation.Type == KSRelationshipType.OneToMany)
                {
                    childMetadata = relation.TargetObject;
                    childKeys = relation.TargetAttributes;
                    parentKeys = relation.SourceAttributes;
                }
                else if (relation.Type == KSRelationshipType.ManyToOne)
                {
                    childMetadata = relation.SourceObject;
                    childKeys = relation.SourceAttributes;
                    parentKeys = relation.TargetAttributes;
                }

                if (null != childMetadata)
                {
                    // Example: parent key id changes from -1 to 500, and the relationship maps the
                    // parent id onto the child's orderId; the maps become {orderId:-1} and
                    // {orderId:500}, giving "set orderId=500 where orderId=-1" on each child
                    // table.
                    var prevWhereDictionaryForAutoGen = KSMetadataUtils.GetForeignKeyValueMap(autoGenPrimaryKeyValue, childKeys, parentKeys);
                    var updatedWhereDictionaryForAutoGen = KSMetadataUtils.GetForeignKeyValueMap(updatedPrimaryKeyValueFromServer, childKeys, parentKeys);
                    string childObjName = childMetadata.FullyQualifiedName;

                    if (prevWhereDictionaryForAutoGen.Count > 0 && updatedWhereDictionaryForAutoGen.Count > 0)
                    {
                        KSSyncLogger.Instance.LogDebug(childObjName + " record with auto-gen value " + prevWhereDictionaryForAutoGen + " needs to be updated with " + updatedWhereDictionaryForAutoGen);
                        List<OrderedDictionary> childTableWhereMap = CommonUtils.ConvertToOrderedKeyValuePairs(prevWhereDictionaryForAutoGen, childMetadata);
                        List<OrderedDictionary> childTableUpdateMap = CommonUtils.ConvertToOrderedKeyValuePairs(updatedWhereDictionaryForAutoGen, childMetadata);

                        preparedStatements.Add(GetUpdatePreparedStatementWithWhereCondition(childMetadata, KSTableType.Main, childTableUpdateMap, childTableWhereMap));
                        preparedStatements.Add(GetUpdatePreparedStatementWithWhereCondition(childMetadata, KSTableType.Original, childTableUpdateMap, childTableWhereMap));
                        preparedStatements.Add(GetUpdatePreparedStatementWithWhereCondition(childMetadata, KSTableType.History, childTableUpdateMap, childTableWhereMap));

                        // A relationship pointing back to the same object is updated but not
                        // recursed into, which stops endless recursion on self-references; the
                        // child's foreign key values act as the key values one level down.
                        if (!childMetadata.Equals(objectMetadata))
                        {
                            KSSyncLogger.Instance.LogDebug("recursive call to update the auto-gen keys for a given child " + childObjName);
                            preparedStatements.AddRange(GetPreparedStatementsForUpdatingFKsInChildTablesForAutoGeneratedPKsInParent(childMetadata, prevWhereDictionaryForAutoGen, updatedWhereDictionaryForAutoGen));
                        }
                    }
                }
            }
            return preparedStatements;
        }

        /// <summary>
        /// Copies the key dictionary, leaving the caller's untouched, and adds the checksum column;
        /// Dictionary.Add throws ArgumentException if the key dictionary already contains that
        /// checksum column.
        /// </summary>
        static Dictionary<string, object> GetListOfPKValuePairAndChecksumToUpdateInMainAndHistory(Dictionary<string, object> primaryKeyValuePair, string checkSum)
        {
            var sqlMainUpdateMap = new Dictionary<string, object>(primaryKeyValuePair);
            sqlMainUpdateMap.Add(KSDatabaseConstants.LordevelSyncHashSum, checkSum);
            return sqlMainUpdateMap;
        }

        /**
         * Topological Sorting for two object dependeancies
         * 
         * @param sdkObjects
         * @return
         */
        static List<KSSDKObject> TopologicalSort(List<KSSDKObject> sdkObjects)
        {
            // Orders the response objects so that each object comes after the objects reached
            // through its child relationships. This is a depth-first post-order walk. Objects are
            // keyed by FullyQualifiedName, so entries sharing a name collapse to one. For Order
            // with child OrderLine, both present, the result is [OrderLine, Order].
            List<KSSDKObject> sortedList = new List<KSSDKObject>();
            Dictionary<string, bool> visited = new Dictionary<string, bool>();
            Dictionary<string, KSSDKObject> responseObjects = new Dictionary<string, KSSDKObject>();

            for (var i = 0; i < sdkObjects.Count; i++)
            {
                DictionaryUtility.AddOrUpdateDictionary(visited, sdkObjects[i].Metadata.FullyQualifiedName, false);
                DictionaryUtility.AddOrUpdateDictionary(responseObjects, sdkObjects[i].Metadata.FullyQualifiedName, sdkObjects[i]);
            }

            // Objects already reached as someone's child are skipped here, because the recursive
            // walk has already placed them.
            foreach (var responseObjName in responseObjects.Keys)
            {
                bool isVisited = false;
                visited.TryGetValue(responseObjName, out isVisited);
                if (!isVisited)
                {
                    ToplogicalSortUtil(responseObjects[responseObjName].Metadata, visited, responseObjects, sortedList);
                }
            }

            return sortedList;
        }

        /**
         * This is just a helper method for sorting the objects for upload with diff dependencies
         * @param objectMetadata
         * @param visited
         * @param responseObjects
         * @param sortedList
         */
        static void ToplogicalSortUtil(KSObjectMetadata objectMetadata, Dictionary<string, bool> visited, Dictionary<string, KSSDKObject> responseObjects, List<KSSDKObject> sortedList)
        {
            // Marking the object visited before walking its children stops cycles and
            // self-relationships from recursing forever.
            DictionaryUtility.AddOrUpdateDictionary(visited, objectMetadata.FullyQualifiedName, true);

            var childObjects = objectMetadata.ChildRelationships;

            for (var i = 0; i < childObjects.Count; i++)
            {
                var childObjectInfo = childObjects[i];

                KSObjectMetadata childObjectMetadata = null;
                if (childObjectInfo.Type == KSRelationshipType.OneToMany)
                {
                    childObjectMetadata = childObjectInfo.TargetObject;
                }
                else if (childObjectInfo.Type == KSRelationshipType.ManyToOne)
                {
                    childObjectMetadata = childObjectInfo.SourceObject;
                }

                bool isVisited = false;
                visited.TryGetValue(childObjectMetadata.FullyQualifiedName, out isVisited);
                if (!isVisited)
                {
                    ToplogicalSortUtil(childObjectMetadata, visited, responseObjects, sortedList);
                }
            }
            // Objects reached through relationships but absent from the response are walked for
            // their children but not added to the result.
            KSSDKObject addObj = null;
            DictionaryUtility.TryGetValue(responseObjects, objectMetadata.FullyQualifiedName, out addObj);
            if (addObj != null)
            {
                sortedList.Add(addObj);
            }
        }

        /// <summary>
        /// Returns true when the existence query yields at least one row. It returns false when the
        /// query fails or when the database is not initialized; both are logged, so false does not
        /// tell these apart.
        /// </summary>
        internal static bool CheckIfTableExists(string tableName)
        {
            string querry = KSQueryGenerator.GetQueryForCheckingIfTableExists(tableName);
            List<Dictionary<string, object>> result;
            try
            {
                result = DatabaseAPI.ExecuteSelectQuery(querry);
            }
            catch (DatabaseException dbException)
            {
                KSSyncLogger.Instance.LogInfo(tableName + " table does not exist " + dbException.Message);
                return false;
            }
            catch (KSOfflineObjectsException offlineObjException)
            {
                KSSyncLogger.Instance.LogError("Database is not intialized " + offlineObjException.Message);
                return false;
            }
            bool flag = false;
            if (result != null && result.Count != 0)
            {
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// Builds deletes for the object's Main, Original and History tables. A non-empty options
        /// dictionary must hold "primaryKeys" and "metadata", and then only matching rows are
        /// deleted. Otherwise every row is deleted, and the object's delta-context row and upload
        /// cache entry are removed too. The options["metadata"] indexer throws KeyNotFoundException
        /// when that key is missing.
        /// </summary>
        public static List<PreparedStatement> BuildPreparedStatementsToClearDataInObject(string fullyQualifiedObjectName, Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data in Object : " + fullyQualifiedObjectName);
            var preparedStatements = new List<PreparedStatement>(KSConstants.CollectionDefaultCapacity);

            try
            {
                var originalTableName = KSCommonUtils.GetSQLTableName(fullyQualifiedObjectName, KSTableType.Original);
                var historyTableName = KSCommonUtils.GetSQLTableName(fullyQualifiedObjectName, KSTableType.History);

                if (DictionaryUtility.IsNonEmptyDictionary(options))
                {
                    var pkValuePair = DictionaryUtility.GetValueForKey(options, "primaryKeys") as Dictionary<string, object>;
                    var metadata = options["metadata"] as KSObjectMetadata;
                    List<OrderedDictionary> whereConditionMap = null;
                    whereConditionMap = KSCommonUtils.ConvertToOrderedKeyValuePairs(pkValuePair, metadata);

                    // The Main table name is the fully qualified object name itself; all three
                    // deletes share the same where map.
                    foreach (var tableName in new[] { fullyQualifiedObjectName, originalTableName, historyTableName })
                    {
                        preparedStatements.Add(PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Delete).AddWhereConditionMap(whereConditionMap).Build());
                    }
                }
                else
                {
                    foreach (var tableName in new[] { fullyQualifiedObjectName, originalTableName, historyTableName })
                    {
                        preparedStatements.Add(PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Delete).Build());
                    }
                    preparedStatements.Add(KSDeltaContextUtils.PreparedStatementToDeleteARowByObjectName(fullyQualifiedObjectName));
                    preparedStatements.Add(KSUploadCacheSqlQueryGenerator.GetPreparedStatementForDelete(fullyQualifiedObjectName));
                }
            }
            catch (DatabaseException databaseEx)
            {
                KSSyncLogger.Instance.LogError("Building prepared statements for clear data on object : " + fullyQualifiedObjectName + " failed with error: " + databaseEx.Message);
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.Message, databaseEx);
            }

            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data in Object : " + fullyQualifiedObjectName + " is successful.");
            return preparedStatements;
        }

        /// <summary>
        /// Builds the same five unconditional statements per object as the whole-object branch
        /// above: deletes on Main, Original and History, plus the delta-context and upload cache
        /// removals, in list order.
        /// </summary>
        public static List<PreparedStatement> BuildPreparedStatementsToClearDataInObjects(List<string> FullyQualifiedObjectNames)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data in Object : " + FullyQualifiedObjectNames);
            var preparedStatements = new List<PreparedStatement>(KSConstants.CollectionDefaultCapacity);

            try
            {
                foreach (var fullyQualifiedObjectName in FullyQualifiedObjectNames)
                {
                    var originalTableName = KSCommonUtils.GetSQLTableName(fullyQualifiedObjectName, KSTableType.Original);
                    var historyTableName = KSCommonUtils.GetSQLTableName(fullyQualifiedObjectName, KSTableType.History);

                    foreach (var tableName in new[] { fullyQualifiedObjectName, originalTableName, historyTableName })
                    {
                        preparedStatements.Add(PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Delete).Build());
                    }
                    preparedStatements.Add(KSDeltaContextUtils.PreparedStatementToDeleteARowByObjectName(fullyQualifiedObjectName));
                    preparedStatements.Add(KSUploadCacheSqlQueryGenerator.GetPreparedStatementForDelete(fullyQualifiedObjectName));
                }
            }
            catch (DatabaseException databaseEx)
            {
                KSSyncLogger.Instance.LogError("Building prepared statements for clear data on object : " + FullyQualifiedObjectNames + " failed with error: " + databaseEx.Message);
                throw new KSOfflineObjectsException(databaseEx.ErrorCode, databaseEx.Domain, databaseEx.Message, databaseEx);
            }

            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data in Object : " + FullyQualifiedObjectNames + " is successful.");
            return preparedStatements;
        }

        /// <summary>
        /// Reads the table of the given type by key values: more than one match throws
        /// DBGenericError, exactly one is returned, and none returns null.
        /// </summary>
        public static Dictionary<string, object> GetRecordByPK(Dictionary<string, object> primaryKeyValueDictionary, KSObjectMetadata metadata, KSTableType tableType)
        {
            KSSyncLogger.Instance.LogInfo("Starting GetRecordByPK");
            var recordsInMainTable = GetRecordsInTableByWhereCondition(tableType, primaryKeyValueDictionary, metadata);
            if (recordsInMainTable.Count > 1)
            {
                KSSyncLogger.Instance.LogWarning("Multiple records found for the given primary keys");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.DBGenericError, "OfflineObjectsError", "An error occurred in the database layer: Multiple records found with the provided primary keys: " + primaryKeyValueDictionary);
            }
            else if (recordsInMainTable.Count != 0)
            {
                return recordsInMainTable[0];
            }
            return null;
        }

        /// <summary>
        /// Sends the list in one ExecutePreparedStatements call, the non-transactional counterpart
        /// of ExecutePreparedStatementsAsTransaction, and converts DatabaseException like the other
        /// wrappers.
        /// </summary>
        internal static void ExecutePreparedStatements(List<PreparedStatement> preparedStatements)
        {
            try
            {
                DatabaseAPI.ExecutePreparedStatements(preparedStatements);
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }
    }
}
