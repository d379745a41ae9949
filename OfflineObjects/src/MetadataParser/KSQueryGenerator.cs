/*
 * Builds the SQLite text and prepared statements that an offline sync store runs: column fragments
 * for main, original and history tables, table names, WHERE clauses from column/value maps, and
 * the history-table reads that fill upload batches. The upload reads take a KSUploadBatchParams.
 * Its LastRSNOfUploadPayload caps replay sequence numbers, its free-slot count becomes the LIMIT,
 * and its hierarchy lookup lists sequence numbers already picked, so those are excluded. The root
 * and child reads share the same helpers: key join/group-by strings, change-type conditions, the
 * picked-number list and one subquery per parent relationship. Main-table writes use
 * PreparedStatementBuilderFactory and rethrow DatabaseException as KSOfflineObjectsException.
 * Every member is static and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.ObjectModel;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Utils;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;
using SDKCommons.CommonUtility;

namespace OfflineObjects.MetadataParser
{
    /// <summary>
    /// Groups static query builders only; an instance carries no fields, so constructing one has no
    /// effect on any query.
    /// </summary>
    internal class KSQueryGenerator
    {
        public KSQueryGenerator()
        {

        }

        /// <summary>
        /// Returns column definitions that begin with a comma, so the text can follow other column
        /// definitions directly. Main and Original get the same three columns. History also gets
        /// the replay sequence number and change time, in a different column order. Any other table
        /// type throws NotSupportedException rather than returning an empty fragment.
        /// </summary>
        internal static string GenerateSyncSpecificAttributesFragment(KSTableType tableType)
        {
            string attributeFragment;

            switch (tableType)
            {
                case KSTableType.Main:
                    attributeFragment = $", {KSDatabaseConstants.LordevelSyncChangeType} INTEGER, {KSDatabaseConstants.UploadSessionNumber} INTEGER, {KSDatabaseConstants.LordevelSyncHashSum} TEXT";
                    break;
                case KSTableType.Original:
                    attributeFragment = $", {KSDatabaseConstants.LordevelSyncChangeType} INTEGER, {KSDatabaseConstants.UploadSessionNumber} INTEGER, {KSDatabaseConstants.LordevelSyncHashSum} TEXT";
                    break;
                case KSTableType.History:
                    attributeFragment = $", {KSDatabaseConstants.UploadSessionNumber} INTEGER, {KSDatabaseConstants.LordevelSyncChangeType} INTEGER, {KSDatabaseConstants.ReplaySequenceNumber} INTEGER, {KSDatabaseConstants.LordevelSyncChangeTime} NUMERIC, {KSDatabaseConstants.LordevelSyncHashSum} TEXT";
                    break;
                default:
                    throw new NotSupportedException("Invalid table type : " + tableType);
            }

            return attributeFragment;
        }

        /// <summary>
        /// Each pair becomes key='value' followed by " operation ". Values are quote-escaped, and a
        /// null value gives '' because appending a null string adds nothing. The trailing joiner is
        /// then cut off. For example, {a:1, b:"it's"} with "AND" builds "a='1' AND b='it''s' AND ",
        /// and removing the last 5 characters leaves "a='1' AND b='it''s'".
        /// </summary>
        internal static string BuildWhereConditionForColumnsWithDataAndJoinType(Dictionary<string, object> columnValueMap, string operation)
        {
            StringBuilder whereCondition = new StringBuilder("");

            foreach (KeyValuePair<string, object> pair in columnValueMap)
            {
                whereCondition.Append(pair.Key)
                    .Append('=')
                    .Append('\'')
                    .Append(EscapedValueFor(pair.Value?.ToString()))
                    .Append('\'')
                    .Append(' ')
                    .Append(operation)
                    .Append(' ');
            }

            // The joiner appended after each pair is the operation plus one space on each side, so
            // its length is operation.Length + 2 (5 for "AND", 4 for "OR").
            int operationStrLength = operation.Length + 2;
            int buildStrLength = whereCondition.Length;

            // An empty map leaves the builder empty, and the guard keeps Remove from running on
            // it, so the result is "".
            if (buildStrLength > operationStrLength)
            {
                whereCondition.Remove(buildStrLength - operationStrLength, operationStrLength);
            }

            return whereCondition.ToString();
        }

        /// <summary>
        /// Reads history rows whose change type is in the given action codes and whose replay
        /// sequence number lies in the range (LastRSNOfPreviousBatch, LastRSNOfUploadPayload]. Rows
        /// come oldest first and are capped at the free slots of the batch. For example, previous
        /// 10, payload 25 and 5 slots give "... &gt; 10 and ... &lt;= 25 ORDER BY ... ASC LIMIT 5".
        /// </summary>
        internal static string GetQueryForReadingRecordsFromHistoryTableForFlatObject(KSSDKObject sdkObject, List<KSSDKObjectRecordAction> actions, KSUploadBatchParams uploadBatchParams)
        {
            int lastRSNPayload = uploadBatchParams.LastRSNOfUploadPayload;
            int batchSize = uploadBatchParams.NumberOfFreeSlotsInCurrentBatch;
            int lastRSNPrevBatch = uploadBatchParams.LastRSNOfPreviousBatch;
            string tableName = GetTableNameforSql(sdkObject.Metadata, KSTableType.History);
            StringBuilder actionWhereCondition = new StringBuilder($"{ KSDatabaseConstants.LordevelSyncChangeType } IN (");
            // The action codes are written as their integer enum values, separated by commas with
            // no trailing comma.
            for (var i = 0; i < actions.Count; i++)
            {
                actionWhereCondition.Append((int)actions[i]);
                if ((i + 1) < actions.Count)
                {
                    actionWhereCondition.Append(',');
                }
            }
            actionWhereCondition.Append(')');

            var queryBuilder = new StringBuilder();
            queryBuilder.Append(actionWhereCondition).Append(" and ")
                .Append(KSDatabaseConstants.ReplaySequenceNumber).Append(" > ").Append(lastRSNPrevBatch)
                .Append(" and ").Append(KSDatabaseConstants.ReplaySequenceNumber).Append(" <= ").Append(lastRSNPayload);

            var readRecordsQuery = $"SELECT * from {tableName} where {queryBuilder}" +
                $" ORDER BY {KSDatabaseConstants.ReplaySequenceNumber} ASC LIMIT {batchSize};";

            return readRecordsQuery;
        }

        /// <summary>
        /// The main table uses the fully qualified name unchanged. Other types append "_" and the
        /// upper-cased enum name, so History gives "&lt;name&gt;_HISTORY" and Original gives
        /// "&lt;name&gt;_ORIGINAL".
        /// </summary>
        internal static string GetTableNameforSql(KSObjectMetadata objectMetadata, KSTableType tableType)
        {
            string tableName = objectMetadata.FullyQualifiedName;
            if (tableType != KSTableType.Main)
            {
                tableName += "_" + tableType.ToString().ToUpper();
            }

            return tableName;
        }

        /// <summary>
        /// Writes the version under the fixed key 'dbschemaversion' in the properties table, stored
        /// as quoted text. INSERT OR REPLACE lets the same statement serve for the first write and
        /// for later ones.
        /// </summary>
        internal static string GetDatabaseSchemaVersionUpdateQuery(int version)
        {
            var queryString = $"INSERT OR REPLACE INTO {KSDatabaseConstants.PropertiesTableName} ('key', 'value') " +
                $" VALUES " +
                $" ('dbschemaversion', '{version}' );";
            return queryString;
        }

        /// <summary>
        /// Takes the "primaryKeys" dictionary out of options and uses it to match the record. It
        /// then requires the change type to be one of the two codes that stop intermediate updates
        /// from being tracked.
        /// </summary>
        internal static string WhereConditionToGetRecordWithTrackIntermediateUpdateSetToOff(Dictionary<string, object> options)
        {
            var maps = new Dictionary<string, object>();
            if (DictionaryUtility.TryGetValue(options, "primaryKeys", out object value))
            {
                // The values are merged into a fresh dictionary, so the caller's options are not
                // modified by the WHERE building.
                DictionaryUtility.MergeDictionary(maps, value as Dictionary<string, object>);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key primaryKeys");
            }

            var whereCondition = BuildWhereConditionForColumnsWithDataAndJoinType(maps, "AND");
            // The two allowed codes are written as quoted integers, and the OR is wrapped in
            // parentheses so it binds inside the preceding AND chain.
            whereCondition += $" AND ({KSDatabaseConstants.LordevelSyncChangeType} = '{(int)KSSDKObjectRecordAction.dontTrackIntermediateUpdates}' OR {KSDatabaseConstants.LordevelSyncChangeType} = '{(int)KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates}')";

            return whereCondition;
        }

        /// <summary>
        /// The count is aliased as recordCount so callers can read it by name. The where clause is
        /// any object joined by string concatenation, so its ToString text is used. When it is
        /// null, the whole table is counted.
        /// </summary>
        internal static string GetQueryForGettingTheNumberOfRowsInATable(string tableName, object whereClause)
        {
            var query = "select count(*) as recordCount from " + tableName;

            if (whereClause != null)
            {
                query = query + " where " + whereClause;
            }
            query += ";";
            return query;
        }

        /// <summary>
        /// Lists user tables through SQLite's schema table. Views, indexes and triggers are left
        /// out by the type filter.
        /// </summary>
        internal static string GetSQLQueryForListingAllTables()
        {
            return "SELECT name FROM sqlite_master WHERE type='table'";
        }

        /// <summary>
        /// Returns one DROP TABLE statement per name, with no semicolons, for the caller to run one
        /// by one. An empty list gives an empty list.
        /// </summary>
        internal static List<string> GetDropQueryForTables(List<string> tableNames)
        {
            List<string> queryList = new List<string>();
            if (tableNames.Count > 0)
            {
                foreach (var tableName in tableNames)
                {
                    queryList.Add("DROP TABLE " + FormattedTableName(tableName));
                }
            }
            return queryList;
        }

        internal static string FormattedTableName(string tableName)
        {
            // Square brackets are SQLite identifier quoting, so a name is read as a single
            // identifier even if it is a keyword or contains spaces.
            return "[" + tableName + "]";
        }

        /// <summary>
        /// Combines the key match, a NOT IN on the deferred change-type codes, and a
        /// replay-sequence comparison. The operation is inserted with no spaces, so "&lt;" and
        /// rowId 42 give "...AND replaysequencenumber&lt;42". A null or empty key map returns ""
        /// and also drops the row test.
        /// </summary>
        internal static string BuildWhereConditionForGivenColumnsWithRowIdAndOperationAsCriteria(Dictionary<string, object> primaryKeyValuePair, int rowId, string operation)
        {
            var whereCondition = "";

            if ((primaryKeyValuePair != null) && (primaryKeyValuePair.Count > 0))
            {
                whereCondition = BuildWhereConditionForColumnsWithDataAndJoinType(primaryKeyValuePair, "AND");
                // The deferred codes string is wrapped in one pair of quotes as a whole, and
                // string.Format only receives an already interpolated string here.
                whereCondition += $" AND{string.Format($" {KSDatabaseConstants.LordevelSyncChangeType} {SDKCommons.Database.Constants.StringEnum.GetStringValue(ConditionalOperators.NotIn)} ({"'" + KSMarkForUploadUtils.GetDefferedActionCodesAsString() + "'"}) {CommonConstants.AND} ")}";
                whereCondition += KSDatabaseConstants.ReplaySequenceNumber + operation + rowId;
            }

            return whereCondition;
        }

        /// <summary>
        /// Picks the statement from the record's action. Create inserts, and delete matches on the
        /// record's own primary key values. Update and partialupdate use the caller's key map,
        /// which only this branch reads. Any other action throws SyncInvalidObjectRecordAction.
        /// </summary>
        internal static PreparedStatement GetPreparedStatementToPerformActionOnMainTable(KSSDKObjectRecord record, Dictionary<string, object> primaryKeyValuePair)
        {
            PreparedStatement statement;

            switch (record.Action)
            {
                case KSSDKObjectRecordAction.create:
                    statement = GetPreparedStatementForCreate(record);
                    break;
                case KSSDKObjectRecordAction.delete:
                    statement = GetPreparedStatementForDelete(record);
                    break;
                case KSSDKObjectRecordAction.update:
                case KSSDKObjectRecordAction.partialupdate:
                    statement = GetPreparedStatementForUpdate(record, primaryKeyValuePair);
                    break;
                default:
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidObjectRecordAction, "OfflineObjectsError", $"{KSSyncErrorMessages.SyncInvalidObjectRecordAction}: {"Invalid action type for a record, cannot be handled"}");
            }

            return statement;
        }

        /// <summary>
        /// Targets the main table by its bare fully qualified name. Values include the checksum
        /// column and are ordered by the object metadata before insertion. A DatabaseException is
        /// rethrown with its error code kept.
        /// </summary>
        private static PreparedStatement GetPreparedStatementForCreate(KSSDKObjectRecord record)
        {
            try
            {
                var builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(record.ParentObject.Metadata.FullyQualifiedName, PreparedStatementBuilderType.Create);
                var orderedListOfColumnNameValueMap = KSCommonUtils.ConvertToOrderedKeyValuePairs(AddCheckSumForRecordData(record), record.ParentObject.Metadata);
                var statement = builder.AddInsertValuesMap(orderedListOfColumnNameValueMap).Build();
                return statement;
            }
            catch (DatabaseException dbException)
            {
                throw new KSOfflineObjectsException(dbException.ErrorCode, "OfflineObjectsError", dbException.ToString(), dbException);
            }
        }

        private static Dictionary<string, object> AddCheckSumForRecordData(KSSDKObjectRecord record)
        {
            // Copies record.Data so the record itself is not changed. The initializer uses Add, so
            // a Data map that already holds the hash-sum key throws ArgumentException.
            return new Dictionary<string, object>(record.Data) { { KSDatabaseConstants.LordevelSyncHashSum, record.RecordMetadata.Checksum } };
        }

        private static PreparedStatement GetPreparedStatementForDelete(KSSDKObjectRecord record)
        {
            try
            {
                var builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(record.ParentObject.Metadata.FullyQualifiedName, PreparedStatementBuilderType.Delete);
                // The WHERE values come from the record's own data, limited to the metadata's
                // primary key names.
                var orderedListOfColumnNameValueMap = KSCommonUtils.ConvertToOrderedKeyValuePairs(record.GetPrimaryKeyValueDictionaryOfRecord(record.ParentObject.Metadata.PrimaryKey.KeyNames), record.ParentObject.Metadata);
                var statement = builder.AddWhereConditionMap(orderedListOfColumnNameValueMap).Build();
                return statement;
            }
            catch (DatabaseException dbException)
            {
                throw new KSOfflineObjectsException(dbException.ErrorCode, "OfflineObjectsError", dbException.ToString(), dbException);
            }
        }

        /// <summary>
        /// SET covers every data column plus the checksum. WHERE uses the caller's key map rather
        /// than key values read from the record data. Both maps are ordered by the same metadata.
        /// </summary>
        private static PreparedStatement GetPreparedStatementForUpdate(KSSDKObjectRecord record, Dictionary<string, object> primaryKeyValuePair)
        {
            try
            {
                var builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(record.ParentObject.Metadata.FullyQualifiedName, PreparedStatementBuilderType.Update);
                var orderedListOfColumnNameValueMap = KSCommonUtils.ConvertToOrderedKeyValuePairs(AddCheckSumForRecordData(record), record.ParentObject.Metadata);
                var orderedListOfPrimaryKeyValuePair = KSCommonUtils.ConvertToOrderedKeyValuePairs(primaryKeyValuePair, record.ParentObject.Metadata);
                var statement = builder.AddUpdateColumnsMap(orderedListOfColumnNameValueMap).AddWhereConditionMap(orderedListOfPrimaryKeyValuePair).Build();
                return statement;
            }
            catch (DatabaseException dbException)
            {
                throw new KSOfflineObjectsException(dbException.ErrorCode, "OfflineObjectsError", dbException.ToString(), dbException);
            }
        }

        /// <summary>
        /// Selects history rows of one action type for the object's records, excluding sequence
        /// numbers already picked and those past the payload limit. In normal mode a row must come
        /// before the first blocking change on its own key and before each parent-relationship
        /// blocker. With shouldGetPendingRecords it must instead be at or after any of them. For
        /// example, with a blocker at 7 and matching rows at 3, 5 and 9, normal mode returns 3 and
        /// 5, and pending mode returns 9.
        /// </summary>
        internal static string GetQueryForReadingRecordsFromHistoryTableOfRootParentObject(KSSDKObject sdkObject, KSSDKObjectRecordAction action, KSUploadBatchParams uploadBatchParams, bool shouldGetPendingRecords)
        {
            var replaySequenceLookUp = uploadBatchParams.HierarchyContext.ReplaySequenceLookupDictionary;
            int open_slots_num = uploadBatchParams.NumberOfFreeSlotsInCurrentBatch;
            var lastRSNUploadPayload = uploadBatchParams.LastRSNOfUploadPayload;

            string[] joinAndGroupByConditions = GetJoinConditionAndGroupByCondition(sdkObject.Metadata.PrimaryKey.KeyNames, "b");
            string joinCondition = joinAndGroupByConditions[0];
            string groupByColumns = joinAndGroupByConditions[1];

            // Normal mode joins the tests with "and" and "<", so a row is taken only if it
            // precedes every blocker. Pending mode uses "or" and ">=", the negation of that test,
            // so it returns the rows normal mode leaves behind.
            var comparatorKey = "<";

            var orOrAndKeyWordString = "and";

            if (shouldGetPendingRecords)
            {
                comparatorKey = ">=";
                orOrAndKeyWordString = "or";
            }

            // The blocker search uses alias b with "!=" joined by AND, so for create both codes
            // are excluded. The row filter uses alias a with "=" joined by OR, so for create
            // either code matches.
            string whereConditionToExcludeIntermediateUpdateChangeType = BuildWhereConditionForLordevelTrackIntermediateUpdatesChangeType(action, " AND ", "!=", "b");
            string whereConditionToIncludeIntermediateUpdateChangeType = BuildWhereConditionForLordevelTrackIntermediateUpdatesChangeType(action, " OR ", "=", "a");
            string tablename = GetTableNameforSql(sdkObject.Metadata, KSTableType.History);
            // Finds, per primary key, the earliest replay sequence whose change type is not the
            // one requested (and, for create, not deferedAndDontTrackIntermediateUpdates), within
            // the payload limit and excluding already picked sequences. Rows of the requested type
            // are kept only if they come before that blocker, or at or after it when pending
            // records are wanted.
            string subQueryForGettingMinReplaySequenceNumber = $@"SELECT MIN(b.replaysequencenumber) from {tablename} b WHERE {joinCondition} and {whereConditionToExcludeIntermediateUpdateChangeType} and b.replaysequencenumber <= {lastRSNUploadPayload} and b.replaysequencenumber NOT IN ({CommaSeparatedReplaySequenceNumber(replaySequenceLookUp)}) GROUP BY {groupByColumns}";

            // Builds one subquery per parent relationship. An object with no parents adds nothing,
            // and only the own-key test remains.
            var subQueriesForGettingMinReplaySequenceNumberForAllParentAttribute = GetSubQueryForGettingMinReplaySequenceNumbersOfParentRecords(sdkObject, uploadBatchParams);

            StringBuilder appendSubQuery = new StringBuilder();
            foreach (var subQuery in subQueriesForGettingMinReplaySequenceNumberForAllParentAttribute)
            {
                // ifnull maps a missing blocker (a NULL MIN) to long.MaxValue. Then "<" passes and
                // ">=" fails, so a key with no later conflicting change counts as unblocked.
                appendSubQuery.Append($" {orOrAndKeyWordString} a.{KSDatabaseConstants.ReplaySequenceNumber}{comparatorKey} ifnull(({subQuery}), {long.MaxValue})");
            }

            // The opening parenthesis before the own-key test closes after the appended parent
            // tests, so in pending mode the OR terms stay grouped inside the surrounding AND
            // chain.
            var queryString = $@"SELECT * from {tablename} a where {whereConditionToIncludeIntermediateUpdateChangeType} and a.replaysequencenumber <= {lastRSNUploadPayload} and a.replaysequencenumber NOT IN ({CommaSeparatedReplaySequenceNumber(replaySequenceLookUp)}) and (a.replaysequencenumber {comparatorKey} ifnull(({subQueryForGettingMinReplaySequenceNumber}), {long.MaxValue})" + appendSubQuery + $") ORDER BY a.replaysequencenumber ASC LIMIT {open_slots_num};";

            return queryString;
        }

        /// <summary>
        /// Only entries flagged true are listed, each as a quoted literal. For example, {4:true,
        /// 6:false, 9:true} gives "'4','9'". An empty or all-false map gives "", and SQLite accepts
        /// NOT IN (), which holds for every row.
        /// </summary>
        private static string CommaSeparatedReplaySequenceNumber(Dictionary<int, bool> replaySequenceNumberLookUp)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var key_rsn in replaySequenceNumberLookUp)
            {
                var replaySequenceNumber = key_rsn.Key;
                var isPick = key_rsn.Value;
                if (isPick)
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append("'").Append(replaySequenceNumber).Append("'");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns one MIN(replay sequence) subquery per parent relationship, in the order the
        /// relationships are listed. Each subquery searches the source object's history table,
        /// joined to the outer row a, within the payload limit and outside the picked numbers. It
        /// groups by the source object's primary key.
        /// </summary>
        private static string[] GetSubQueryForGettingMinReplaySequenceNumbersOfParentRecords(KSSDKObject sdkObject, KSUploadBatchParams uploadBatchParams)
        {
            var replaySequenceLookUp = uploadBatchParams.HierarchyContext.ReplaySequenceLookupDictionary;
            var lastRSNUploadPayload = uploadBatchParams.LastRSNOfUploadPayload;

            string[] subQueries = new string[sdkObject.Metadata.ParentRelationships.Count];
            int index = 0;
            var parentRelationships = sdkObject.Metadata.ParentRelationships;

            foreach (var relationship in parentRelationships)
            {
                //Table name for which subQuery is being generated
                string tablename_A = GetTableNameforSql(relationship.SourceObject, KSTableType.History);
                // Copied into lists so the attribute pairs can be matched by index.
                List<KSObjectAttribute> source_attributes = new List<KSObjectAttribute>(relationship.SourceAttributes);
                List<KSObjectAttribute> target_attributes = new List<KSObjectAttribute>(relationship.TargetAttributes);

                //This contains the list of attributes which are involved in the relationship on the parent object side.
                List<KSObjectAttribute> reference_attributes = new List<KSObjectAttribute>();
                List<KSObjectAttribute> referred_to_attributes = new List<KSObjectAttribute>();

                // OneToMany joins outer target columns to source columns, and ManyToOne reverses
                // the roles. Any other relationship type leaves both lists empty.
                if (relationship.Type == KSRelationshipType.OneToMany)
                {
                    reference_attributes = source_attributes;
                    referred_to_attributes = target_attributes;
                }
                else if (relationship.Type == KSRelationshipType.ManyToOne)
                {
                    reference_attributes = target_attributes;
                    referred_to_attributes = source_attributes;
                }

                StringBuilder joinConditionSubQuery = new StringBuilder();
                for (int i = 0; i < reference_attributes.Count; ++i)
                {
                    var source_attribute = reference_attributes[i];
                    var target_attribute = referred_to_attributes[i];
                    // The table is aliased by its own name, so its columns are written as
                    // name.[column] while the outer row keeps alias a.
                    joinConditionSubQuery.Append($"a.[{target_attribute.Name}]={tablename_A}.[{source_attribute.Name}]");
                    if (i + 1 < reference_attributes.Count) joinConditionSubQuery.Append(" and ");
                }

                //GroupBy
                StringBuilder groupByColumns = new StringBuilder();
                var primaryKeys = relationship.SourceObject.PrimaryKey.KeyNames;
                for (int i = 0; i < primaryKeys.Count; ++i)
                {
                    groupByColumns.Append($"{tablename_A}.[{primaryKeys[i]}]");
                    if (i + 1 < primaryKeys.Count) groupByColumns.Append(",");
                }

                string appendString = string.Empty;

                // When the parent relationship points back to the same object, the subquery scans
                // the same history table as the outer query. It therefore excludes the outer row's
                // own sequence number, so a row cannot block itself.
                if (sdkObject.Name.Equals(relationship.SourceObject.Name, StringComparison.OrdinalIgnoreCase))
                {
                    appendString = " and a." + KSDatabaseConstants.ReplaySequenceNumber + " != " + tablename_A + "." + KSDatabaseConstants.ReplaySequenceNumber + " and " + tablename_A + "." + KSDatabaseConstants.ReplaySequenceNumber + " <= " + lastRSNUploadPayload;
                }

                string subQuery = $@"SELECT MIN({tablename_A}.{KSDatabaseConstants.ReplaySequenceNumber}) from {tablename_A} {tablename_A} WHERE {joinConditionSubQuery} and {tablename_A}.replaysequencenumber <= {lastRSNUploadPayload} and {tablename_A}.replaysequencenumber NOT IN ({CommaSeparatedReplaySequenceNumber(replaySequenceLookUp)})" + appendString + $" GROUP BY {groupByColumns}";

                subQueries[index++] = subQuery;
            }

            return subQueries;
        }

        /// <summary>
        /// Returns the key join for alias b against a, and the group-by list. For keys [k1, k2] it
        /// yields "b.[k1]=a.[k1] and b.[k2]=a.[k2]" and "b.[k1],b.[k2]".
        /// </summary>
        private static string[] GetJoinConditionAndGroupByCondition(List<string> primaryKeys, string subQueryTableName)
        {
            StringBuilder columnsForJoinCondition = new StringBuilder();
            StringBuilder columnsForGroupBy = new StringBuilder();

            for (int i = 0; i < primaryKeys.Count; ++i)
            {
                columnsForGroupBy.Append($"{subQueryTableName}.[{primaryKeys[i]}]");
                columnsForJoinCondition.Append($"{subQueryTableName}.[{primaryKeys[i]}]=" + $"a.[{primaryKeys[i]}]");
                if ((i + 1) < primaryKeys.Count)
                {
                    columnsForJoinCondition.Append(" and ");
                    columnsForGroupBy.Append(",");
                }
            }

            return new[] { columnsForJoinCondition.ToString(), columnsForGroupBy.ToString() };
        }

        /// <summary>
        /// The result is "(prefix.changetype comparator code)". For create it adds a second test
        /// for deferedAndDontTrackIntermediateUpdates, joined by operatorString. For example, a
        /// create with "!=" and " AND " on "b" excludes both codes.
        /// </summary>
        private static string BuildWhereConditionForLordevelTrackIntermediateUpdatesChangeType(KSSDKObjectRecordAction action, string operatorString, string comparator, string prefix)
        {
            // For example, update with "=" on "a" gives "(a.<changetype>=<code>)" with no spaces
            // around the comparator.
            StringBuilder build = new StringBuilder();
            build.Append("(");

            build = build.Append(prefix + "." + KSDatabaseConstants.LordevelSyncChangeType);
            build.Append(comparator);
            build.Append((int)action);

            if (action == KSSDKObjectRecordAction.create)
            {
                build = build.Append(operatorString);
                build = build.Append(prefix + "." + KSDatabaseConstants.LordevelSyncChangeType);
                build.Append(comparator);
                build.Append((int)KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates);
            }
            build.Append(")");

            return build.ToString();
        }

        /// <summary>
        /// Works like the root-parent read but keeps only child rows whose target columns equal the
        /// parent record's source values. It has no LIMIT, so every matching child is returned. It
        /// throws if no relationship links the two objects or if their attribute counts differ.
        /// </summary>
        internal static string GetQueryForReadingRelatedChildRecordsFromHistoryTable(KSSDKObject sdkObject, KSSDKObjectRecordAction action, KSSDKObjectRecord parentRecord, KSUploadBatchParams uploadBatchParams, bool shouldGetPendingRecords)
        {
            var replaySequenceLookUp = uploadBatchParams.HierarchyContext.ReplaySequenceLookupDictionary;
            var lastRSNUploadPayload = uploadBatchParams.LastRSNOfUploadPayload;
            var relationShip = KSMetadataUtils.GetRelationshipObjectBetweenObjectsByName(sdkObject.Metadata.ParentRelationships, parentRecord.ParentObject.Name, sdkObject.Name);
            if (relationShip != null)
            {
                if (relationShip.SourceAttributes.Count == relationShip.TargetAttributes.Count)
                {
                    string[] joinAndGroupByConditions = GetJoinConditionAndGroupByCondition(sdkObject.Metadata.PrimaryKey.KeyNames, "b");
                    string joinCondition = joinAndGroupByConditions[0];
                    string groupByColumns = joinAndGroupByConditions[1];

                    var comparatorKey = "<";
                    var orOrAndKeyWordString = "and";

                    if (shouldGetPendingRecords)
                    {
                        comparatorKey = ">=";
                        orOrAndKeyWordString = "or";
                    }

                    List<KSObjectAttribute> source_attributes = new List<KSObjectAttribute>(relationShip.SourceAttributes);
                    List<KSObjectAttribute> target_attributes = new List<KSObjectAttribute>(relationShip.TargetAttributes);

                    StringBuilder whereConditionForChildRecords = new StringBuilder();
                    for (int i = 0; i < source_attributes.Count; i++)
                    {
                        // Each source attribute of the parent record must hold a non-null value,
                        // because ToString is called on it directly.
                        var parentObjectValue = parentRecord[source_attributes[i].Name];

                        // Each pair becomes a.[target]='value'. For example, a parent Id of 17
                        // mapped to a child ParentId gives "a.[ParentId]='17'".
                        whereConditionForChildRecords
                            .Append("a.[").Append(target_attributes[i].Name).Append("]='")
                            .Append(EscapedValueFor(parentObjectValue.ToString()))
                            .Append("'");

                        if ((i + 1) < source_attributes.Count)
                        {
                            whereConditionForChildRecords.Append(" and ");
                        }
                    }
                    string tablename = GetTableNameforSql(sdkObject.Metadata, KSTableType.History);
                    string whereConditionToExcludeIntermediateUpdateChangeType = BuildWhereConditionForLordevelTrackIntermediateUpdatesChangeType(action, " AND ", "!=", "b");
                    string whereConditionToIncludeIntermediateUpdateChangeType = BuildWhereConditionForLordevelTrackIntermediateUpdatesChangeType(action, " OR ", "=", "a");
                    string subQueryForGettingMinReplaySequenceNumber = $@"SELECT MIN(b.replaysequencenumber) from {tablename} b WHERE {joinCondition} and {whereConditionToExcludeIntermediateUpdateChangeType} and b.replaysequencenumber <= {lastRSNUploadPayload} and b.replaysequencenumber NOT IN ({CommaSeparatedReplaySequenceNumber(replaySequenceLookUp)}) GROUP BY {groupByColumns}";

                    var subQueriesForGettingMinReplaySequenceNumberForAllParentAttribute = GetSubQueryForGettingMinReplaySequenceNumbersOfParentRecords(sdkObject, uploadBatchParams);
                    StringBuilder appendSubQuery = new StringBuilder();
                    foreach (var subQuery in subQueriesForGettingMinReplaySequenceNumberForAllParentAttribute)
                    {
                        appendSubQuery.Append($" {orOrAndKeyWordString} a.{KSDatabaseConstants.ReplaySequenceNumber}{comparatorKey} ifnull(({subQuery}), {long.MaxValue})");
                    }

                    var queryString = $@"SELECT * from {tablename} a where {whereConditionToIncludeIntermediateUpdateChangeType} and {whereConditionForChildRecords} and a.replaysequencenumber <= {lastRSNUploadPayload} and a.replaysequencenumber NOT IN ({CommaSeparatedReplaySequenceNumber(replaySequenceLookUp)}) and (a.replaysequencenumber{comparatorKey} ifnull(({subQueryForGettingMinReplaySequenceNumber}), {long.MaxValue})" + appendSubQuery + $") ORDER BY a.replaysequencenumber ASC;";

                    return queryString;
                }
                else
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncSourceAndTargetCountForRelatedObjectsNotSame, "OfflineObjectsError", $"The number of source attributes and target attributes are not same in the given relationship");
                }
            }
            else
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncNoRelationshipFoundBetweenObjects, "OfflineObjectsError", $"{KSSyncErrorMessages.SyncNoRelationshipFoundBetweenObjects}: {parentRecord.ParentObject.Name + "' and '" + sdkObject.Name}");
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal, so "it's" becomes
        /// "it''s". A null input is returned as null.
        /// </summary>
        private static string EscapedValueFor(string value)
        {
            value = value?.Replace("'", "''");
            return value;
        }

        /// <summary>
        /// Reads the parent rows referenced by a child record from the table of the given type. The
        /// relationship is looked up among the child's parent relationships. The WHERE clause is
        /// built through KSQueryBuilder, and a DatabaseException is rethrown with its code and
        /// domain kept.
        /// </summary>
        internal static string GetQueryForReadingRelatedParentRecordsFromMainTable(KSSDKObjectRecord record, KSSDKObject childObject, KSSDKObject parentObject, KSTableType tableType)
        {
            KSRelationship relationship = KSMetadataUtils.GetRelationshipObjectBetweenObjectsByName(childObject.Metadata.ParentRelationships, parentObject.Name, childObject.Name);
            if (relationship != null)
            {
                if (relationship.SourceAttributes.Count == relationship.TargetAttributes.Count)
                {
                    string whereCondition = string.Empty;
                    // The relationship's target attributes are passed as the source list, so
                    // values are read from the child record and compared against the parent's
                    // source columns. For example, a child ParentId of 17 against a parent Id
                    // gives "Id='17'".
                    whereCondition += SourceAttributeEqualsTargetAttributeCondition(new List<KSObjectAttribute>(relationship.TargetAttributes), new List<KSObjectAttribute>(relationship.SourceAttributes), record);
                    try
                    {
                        return new KSQueryBuilder(KSSQLQueryType.Select, GetTableNameforSql(parentObject.Metadata, tableType)).AddWhereCondition(whereCondition).Build();
                    }
                    catch (DatabaseException dbException)
                    {
                        throw new KSOfflineObjectsException(dbException.ErrorCode, dbException.Domain, dbException.Message, dbException);
                    }
                }
                else
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncSourceAndTargetCountForRelatedObjectsNotSame, "OfflineObjectsError", $"The number of source attributes and target attributes are not same in the given relationship");
                }
            }
            else
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncNoRelationshipFoundBetweenObjects, "OfflineObjectsError", $"{KSSyncErrorMessages.SyncNoRelationshipFoundBetweenObjects}: {parentObject.Name + "' and '" + childObject.Name}");
            }
        }

        /// <summary>
        /// Pairs the lists by index, reading each value from the record and writing
        /// "column='value'" joined by " and ". Column names are not bracketed here, and a null
        /// value becomes ''. The loop runs over sourceAttributes, so targetAttributes must have at
        /// least as many entries.
        /// </summary>
        internal static string SourceAttributeEqualsTargetAttributeCondition(List<KSObjectAttribute> sourceAttributes, List<KSObjectAttribute> targetAttributes, KSSDKObjectRecord record)
        {
            StringBuilder build = new StringBuilder();
            for (int i = 0; i < sourceAttributes.Count; i++)
            {
                var attributeValue = record[sourceAttributes[i].Name];
                build.Append(targetAttributes[i].Name).Append("='").Append(EscapedValueFor(attributeValue?.ToString())).Append("'");

                if ((i + 1) < sourceAttributes.Count)
                {
                    build.Append(" and ");
                }
            }

            return build.ToString();
        }

        internal static string GetQueryForCheckingIfTableExists(string tableName)
        {
            // The table name is escaped because it is placed inside a string literal, not used as
            // an identifier.
            var queryString = $"SELECT name FROM sqlite_master WHERE type='table' AND name='{EscapedValueFor(tableName)}';";
            return queryString;
        }
    }
}
