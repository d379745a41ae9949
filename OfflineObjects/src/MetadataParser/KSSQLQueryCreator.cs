/*
 * Builds SQLite statements for an offline object store, both as raw SQL strings and as
 * PreparedStatement objects from the SDKCommons query builder. The DDL path starts at GetSqlQuery.
 * It maps the metadata action to a statement prefix and appends a bracketed table name from
 * GetTableNameforSql. For CREATE it then adds the per-attribute column fragments, the sync meta
 * columns and a PRIMARY KEY clause. The data path takes a KSSDKObject's records grouped by action,
 * keeps only the records returned by KSSyncDatabaseHelper, and splits them with GetChunks. It then
 * dispatches on the first record's action to create, delete, update or partial-update builders.
 * Separate helpers build statements for the meta-info, metadata and delta-context tables, and
 * every single-record method wraps its record in a one-element list and reuses the bulk builder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using OfflineObjects.Constants;
using OfflineObjects.MetadataParser.Keys;
using OfflineObjects.MetadataParser.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Database;
using OfflineObjects.GenericObject;
using OfflineObjects.Setup.Utils;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;
using OfflineObjects.Logger;
using SDKCommons.CommonUtility;
using System.Collections;
using SDKCommons.Database.QueryBuilder;
using System.Runtime.InteropServices;
using SDKCommons.Database;
using SDKCommons.Exceptions;
using OfflineObjects.Interfaces.Capabilities;

namespace OfflineObjects.MetadataParser
{
    /// <summary>
    /// Has no fields; every member is static, so calls share no state and may be made in any order.
    /// </summary>
    internal class KSSQLQueryCreator
    {
        /// <summary>
        /// Produces exactly what the three-argument overload produces with isTemp false, so the
        /// table name never gets the _temp suffix.
        /// </summary>
        internal static string GetSqlQuery(KSObjectMetadata objectMetadata, KSTableType tableType)
        {
            return GetSqlQuery(objectMetadata, tableType, false);
        }

        /// <summary>
        ///     Creates 'PreparedStatement' for getting deltacontext for given object names.
        /// </summary>
        /// <param name="listOfObjectNamesAndFilters"></param>
        /// List with each object as dictionary, which contains 'objectname' and 'filter' as its keys.
        /// <returns>PreparedStatement for getting deltacontext for given object names.</returns>
        internal static PreparedStatement GetDeltaContextReadPreparedStatementForObjects(List<Dictionary<string, string>> listOfObjectNamesAndFilters)
        {
            // Getting the builder is guarded so that a DatabaseException keeps its own error code,
            // while any other exception is logged and rethrown as the generic sync error; both are
            // wrapped in KSOfflineObjectsException.
            BasePreparedStatementBuilder preparedStatementBuilder;
            try
            {
                preparedStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("konysyncOBJECTDELTACONTEXT", PreparedStatementBuilderType.Read);
            }
            catch (DatabaseException exception)
            {
                KSSyncLogger.Instance.LogError("SQLQueryCreator : getDeltaContextReadQueryForObject", "Error in fetching prepared statement builder.");
                throw new KSOfflineObjectsException(exception.ErrorCode, "OfflineObjectsError", exception.Message, exception);
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("SQLQueryCreator : getDeltaContextReadQueryForObject", "Error in fetching prepared statement builder.");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", $"An error has occurred in the sync layer: {"Error in fetching prepared statement builder." + exception.Message}", exception);
            }
            // The WHERE text is an OR of one parenthesised pair per entry, with single quotes
            // doubled. For example, entries {objectname A, filter x'y} and {objectname B, filter
            // z} give ( objectname = 'A' AND filter = 'x''y' ) OR ( objectname = 'B' AND filter =
            // 'z' ).
            StringBuilder whereConditionBuilder = new StringBuilder("");
            if (listOfObjectNamesAndFilters != null && listOfObjectNamesAndFilters.Count > 0)
            {
                foreach (var objectDetails in listOfObjectNamesAndFilters)
                {
                    // objectname goes through a null-conditional Replace and appends nothing when
                    // it is null. The filter value must be non-null, because
                    // GetEscapedSingleQuotesString calls Replace on it directly.
                    string escapedFilter = GetEscapedSingleQuotesString(DictionaryUtility.GetValueForKey(objectDetails, "filter"));
                    whereConditionBuilder.Append("( objectname = '").Append(DictionaryUtility.GetValueForKey(objectDetails, "objectname")?.Replace("'", "''")).Append("' AND filter = '").Append(escapedFilter).Append("' )");
                    whereConditionBuilder.Append(" OR ");
                }
                // Removes the trailing " OR " (four characters) left by the last iteration. With a
                // null or empty list nothing was appended, so an empty condition string goes to
                // the builder.
                whereConditionBuilder.Remove(whereConditionBuilder.Length - 4, 4);
            }

            try
            {
                // Building the statement is guarded the same way as getting the builder: database
                // error codes are kept, and everything else becomes the generic sync error.
                var preparedStatement = (preparedStatementBuilder.AddWhereConditionAsString(whereConditionBuilder.ToString())).Build();
                return preparedStatement;
            }
            catch (DatabaseException exception)
            {
                KSSyncLogger.Instance.LogError("Error in fetching prepared statement for Delta Context.");
                throw new KSOfflineObjectsException(exception.ErrorCode, "OfflineObjectsError", exception.Message, exception);
            }
            catch (Exception exception)
            {
                KSSyncLogger.Instance.LogError("Error in fetching prepared statement for Delta Context.");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", $"An error has occurred in the sync layer: {"Error in fetching prepared statement for Delta Context." + exception.Message}", exception);
            }
        }

        /// <summary>
        /// Applies the SQL literal escape by doubling each single quote, so O'Brien becomes
        /// O''Brien. A null argument throws, because Replace is called on it directly.
        /// </summary>
        private static string GetEscapedSingleQuotesString(string query)
        {
            return query.Replace("'", "''");
        }

        /// <summary>
        /// For a Create action on a Main table named ns.Orders, the result is CREATE TABLE IF NOT
        /// EXISTS [ns.Orders] (columns, sync columns, PRIMARY KEY(...));. A Delete action yields
        /// DELETE FROM [ns.Orders]; and an Update action throws NotSupportedException.
        /// </summary>
        internal static string GetSqlQuery(KSObjectMetadata objectMetadata, KSTableType tableType, bool isTemp)
        {
            String sql = "";
            string queryType = GetQueryType(objectMetadata.Action);
            sql += queryType;
            sql += GetTableNameforSql(objectMetadata, tableType, isTemp);

            // The branch is chosen on the prefix string rather than on the action. Because
            // GetQueryType falls back to the CREATE prefix, any action other than Delete or Update
            // takes this branch.
            if (queryType.Equals("CREATE TABLE IF NOT EXISTS ", StringComparison.CurrentCultureIgnoreCase))
            {
                sql += " (";
                sql += GetAllAttributesFragmentForDDL(objectMetadata, tableType);
                // The sync-specific columns come after the user and blob-reference columns and
                // before the PRIMARY KEY clause, which GetPrimaryKeyClause starts with its own
                // comma.
                sql += KSQueryGenerator.GenerateSyncSpecificAttributesFragment(tableType);
                // Only Main and Original tables get a PRIMARY KEY clause, so the other table types
                // do not enforce uniqueness on the key columns.
                if (tableType == KSTableType.Main || tableType == KSTableType.Original)
                {
                    sql += GetPrimaryKeyClause(objectMetadata);
                }

                sql += ");";
            }
            else if (queryType.Equals("DELETE FROM ", StringComparison.CurrentCultureIgnoreCase))
            {
                sql += ";";
            }
            else if (queryType.Equals("UPDATE ", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new NotSupportedException("UPDATE is unsupported operation in DDL Queries");
            }

            return sql;
        }

        /// <summary>
        /// Create, Delete and Update each map to their own prefix, and any other enum value falls
        /// through to the CREATE prefix.
        /// </summary>
        private static String GetQueryType(KSAction action)
        {
            switch (action)
            {
                case KSAction.Create:
                    return "CREATE TABLE IF NOT EXISTS ";
                case KSAction.Delete:
                    return "DELETE FROM ";
                case KSAction.Update:
                    return "UPDATE ";
            }
            return "CREATE TABLE IF NOT EXISTS ";
        }

        /// <summary>
        /// The suffixes are applied in a fixed order: _temp first, then the upper-cased table type
        /// name unless the type is Main. For example, ns.Orders with isTemp true and type Original
        /// gives [ns.Orders_temp_ORIGINAL], while Main with isTemp false gives [ns.Orders].
        /// </summary>
        internal static String GetTableNameforSql(KSObjectMetadata objectMetadata, KSTableType tableType, bool isTemp)
        {
            string tableName = "[" + objectMetadata.FullyQualifiedName;
            if (isTemp)
            {
                tableName += "_temp";
            }

            if (tableType != KSTableType.Main)
            {
                tableName = tableName + "_" + tableType.ToString().ToUpper();
            }

            tableName += "]";

            return tableName;
        }

        /// <summary>
        /// Joins the per-attribute fragments with ", ", using a step counter so that no comma
        /// follows the last one. For Main and Original tables it then appends one blob-reference
        /// column per binary attribute, each preceded by ", ".
        /// </summary>
        private static String GetAllAttributesFragmentForDDL(KSObjectMetadata objectMetadata, KSTableType tableType)
        {
            int currentStep = 0;
            StringBuilder attr = new StringBuilder("");
            // PrimaryKey is dereferenced here without a null check, so CREATE generation requires
            // it to be set, even though GetPrimaryKeyClause tolerates a null key.
            List<string> primaryKeyNames = objectMetadata.PrimaryKey.KeyNames;
            foreach (KSObjectAttribute attribute in objectMetadata.Attributes.Values)
            {
                attr.Append(GetAttributeFragmentForDDL(attribute, primaryKeyNames));
                if (currentStep < objectMetadata.Attributes.Count - 1)
                {
                    attr.Append(", ");
                }

                currentStep++;
            }

            if (tableType == KSTableType.Main || tableType == KSTableType.Original)
            {
                foreach (KSObjectAttribute binaryAttribute in objectMetadata.BinaryAttributes.Values)
                {
                    attr.Append(", ");
                    attr.Append(GetLordevelBlobRefIdAttributeFragmentForDDL(binaryAttribute));
                }
            }

            return attr.ToString();
        }

        /// <summary>
        /// Returns one InsertOrReplace statement on konysyncOBJECTDELTACONTEXT per entry, each row
        /// holding the text columns objectname, filter and deltacontext. A null list gives an empty
        /// result list.
        /// </summary>
        internal static List<PreparedStatement> GetDeltaContextInsertOrUpdateStatementForObjects(List<Dictionary<string, object>> objectNameAndDeltaContexts)
        {
            List<PreparedStatement> preparedStatements = new List<PreparedStatement>(KSConstants.CollectionDefaultCapacity);
            if (objectNameAndDeltaContexts != null)
            {
                foreach (object objectNameAndDeltaContext in objectNameAndDeltaContexts)
                {
                    BasePreparedStatementBuilder preparedStatementBuilder;
                    try
                    {
                        preparedStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("konysyncOBJECTDELTACONTEXT", PreparedStatementBuilderType.InsertOrReplace);
                    }
                    catch (DatabaseException exception)
                    {
                        KSSyncLogger.Instance.LogError("Error in fetching builder for updating delta context.");
                        throw new KSOfflineObjectsException(exception.ErrorCode, "OfflineObjectsError", exception.Message, exception);
                    }
                    catch (Exception exception)
                    {
                        KSSyncLogger.Instance.LogError("Error in fetching builder for updating delta context.");
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", $"An error has occurred in the sync layer: {"Error in fetching builder for updating delta context." + exception.Message}", exception);
                    }

                    // The loop variable is typed object, so each entry is cast back to the
                    // dictionary type before its values are read.
                    var objectMap = objectNameAndDeltaContext as Dictionary<string,object>;
                    // Each column is described by an ordered dictionary whose first entry maps the
                    // column name to its value and whose second maps "dataType" to the type. The
                    // partial-update maps later in this class use the same shape.
                    OrderedDictionary objectNameMap = new OrderedDictionary()
                    {
                        {"objectname", DictionaryUtility.GetValueForKey(objectMap,"objectname")},
                        {"dataType", (KSObjectAttributeDataType.Text)}
                    };

                    OrderedDictionary filterMap = new OrderedDictionary()
                    {
                        {"filter", DictionaryUtility.GetValueForKey(objectMap,"filter")},
                        {"dataType", KSObjectAttributeDataType.Text }
                    };

                    OrderedDictionary deltaContextMap = new OrderedDictionary()
                    {
                        {"deltacontext", DictionaryUtility.GetValueForKey(objectMap,"deltacontext")},
                        {"dataType", KSObjectAttributeDataType.Text }
                    };

                    List<OrderedDictionary> insertColumnValuesMap = new List<OrderedDictionary>(3)
                                                                        {objectNameMap, filterMap, deltaContextMap};
                    PreparedStatement preparedStatement;
                    try
                    {
                        // Only a DatabaseException is wrapped here; any other exception from the
                        // builder propagates unchanged.
                        preparedStatement = preparedStatementBuilder.AddInsertValuesMap(insertColumnValuesMap).Build();
                    }
                    catch (DatabaseException exception)
                    {
                        throw new KSOfflineObjectsException(exception.ErrorCode, "OfflineObjectsError", exception.Message, exception);
                    }

                    preparedStatements.Add(preparedStatement);
                }
            }
            return preparedStatements;
        }

        /// <summary>
        /// Example: a non-nullable key attribute named code, with length 50 and no default, gives
        /// the escaped name, the type's string value, then "(50) " and " NOT NULL". NOT NULL is
        /// added only when the attribute is both non-nullable and a primary-key member.
        /// </summary>
        internal static String GetAttributeFragmentForDDL(KSObjectAttribute attribute, List<string> primaryKeyNames)
        {
            string attrString = KSCommonUtils.EscapeSQLiteKeywordsFromString(attribute.Name) + " " + attribute.DataType.GetStringValue();
            // A length of zero or less adds no size suffix. When a size is written, its trailing
            // space leaves two spaces before any following keyword, which SQLite ignores.
            if (attribute.Length > 0)
            {
                attrString = attrString + "(" + attribute.Length + ") ";
            }

            if (attribute.AutoIncremented)
            {
                attrString = attrString + " AUTOINCREMENT";
            }

            if (!attribute.Nullable && primaryKeyNames.Contains(attribute.Name))
            {
                attrString += " NOT NULL";
            }

            // Empty or whitespace-only defaults are skipped. Any other default is inserted
            // verbatim without quoting, so it must already be a valid SQL literal or expression.
            if (attribute.DefaultValue != null && !String.IsNullOrWhiteSpace(attribute.DefaultValue))
            {
                attrString = attrString + " DEFAULT " + attribute.DefaultValue;
            }

            return attrString;
        }

        /// <summary>
        /// Returns an empty string when there is no key or no key names. Otherwise, names [a, b]
        /// give ", PRIMARY KEY(a, b)", with each name escaped for SQLite keywords.
        /// </summary>
        private static String GetPrimaryKeyClause(KSObjectMetadata objectMetadata)
        {
            KSPrimaryKey primaryKey = objectMetadata.PrimaryKey;
            if (primaryKey == null)
            {
                return "";
            }

            List<String> pkNames = primaryKey.KeyNames;
            if (pkNames == null || pkNames.Count == 0)
            {
                return "";
            }

            StringBuilder pkString = new StringBuilder(", PRIMARY KEY(");
            int count = pkNames.Count;
            int step = 0;
            foreach (String pkName in pkNames)
            {
                pkString.Append(KSCommonUtils.EscapeSQLiteKeywordsFromString(pkName));
                // A separator follows every name except the last, which gets the closing
                // parenthesis instead.
                if (step < count - 1)
                {
                    pkString.Append(", ");
                }
                else
                {
                    pkString.Append(')');
                }

                step++;
            }

            return pkString.ToString();
        }

        /// <summary>
        /// Each binary attribute gets an integer column such as lordevelBlobId_photo that references
        /// an id in the blob manager table.
        /// </summary>
        private static String GetLordevelBlobRefIdAttributeFragmentForDDL(KSObjectAttribute binaryAttribute)
        {
            // The prefixed name, not the bare attribute name, is escaped for SQLite keywords. The
            // column type is whatever string the Integer data type reports.
            return KSCommonUtils.EscapeSQLiteKeywordsFromString(GetLordevelBlobIdRefAttributeNameForBinaryAttribute(binaryAttribute.Name)) + " " + KSObjectAttributeDataType.Integer.GetStringValue() + " REFERENCES [konysyncBLOBMANAGER](id)";
        }

        private static String GetLordevelBlobIdRefAttributeNameForBinaryAttribute(String attributeName)
        {
            return "lordevelBlobId_" + attributeName;
        }

        /// <summary>
        /// Example: {scopename: S, note: null} gives INSERT INTO [konysyncMETAINFO]
        /// ([scopename],[note])  VALUES ('S','') ;. The double space and the space before the
        /// semicolon come from the helper's trailing space.
        /// </summary>
        internal static String GetInsertQueryForMetaInfoTable(Dictionary<String, Object> metaInfo)
        {
            return "INSERT INTO [konysyncMETAINFO] " + InsertQueryKeyValueString(metaInfo) + ";";
        }

        /// <summary>
        /// Column names and values are taken in the same pass over the dictionary, so their
        /// positions match. A null value becomes an empty quoted string, not SQL NULL, and only the
        /// values are quote-escaped.
        /// </summary>
        private static String InsertQueryKeyValueString(Dictionary<string, object> fields)
        {
            List<string> columnNames = new List<string>();
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, object> field in fields)
            {
                columnNames.Add(field.Key);
                object value = field.Value;
                if (value == null)
                {
                    value = "";
                }

                values.Add(GetEscapedSingleQuotesString(value.ToString()));
            }

            string columnNamesString = InsertQueryCommaSeparatedValuesWithBracketsString(columnNames, false);
            string valuesString = InsertQueryCommaSeparatedValuesWithBracketsString(values, true);

            return columnNamesString + " VALUES " + valuesString;
        }

        /// <summary>
        /// In the false mode each item is wrapped in square brackets, and in the true mode in
        /// single quotes. No escaping happens here, so callers escape values first. The output
        /// always ends with ") ".
        /// </summary>
        private static String InsertQueryCommaSeparatedValuesWithBracketsString(List<String> columnNames, bool withValuesInSingleCots)
        {
            StringBuilder sb = new StringBuilder("(");
            int step = 0;
            foreach (String col in columnNames)
            {
                if (withValuesInSingleCots)
                {
                    sb.Append("'");
                }
                else
                {
                    sb.Append('[');
                }

                sb.Append(col);
                if (withValuesInSingleCots)
                {
                    sb.Append("'");
                }
                else
                {
                    sb.Append(']');
                }

                if (step < columnNames.Count - 1)
                {
                    sb.Append(',');
                }

                step++;
            }

            sb.Append(") ");
            return sb.ToString();
        }

        internal static string GetSQLSelectQueryForMetadataJSONAndDeltaContextFromMetadataTable(string objectServiceName)
        {
            // A null objectServiceName skips the Replace and appends nothing, so the filter
            // becomes objectServiceName = ''.
            return "SELECT metadataJSON, deltaContext, version from [konysyncMETADATA] where objectServiceName = " + "'" + objectServiceName?.Replace("'", "''") + "';";
        }

        internal static string GetSelectQueryForMetaInfoTable(string objectServiceName)
        {
            // Reads every column of the meta-info row whose scopename matches. Quotes are doubled,
            // and a null name again becomes an empty literal.
            return "SELECT * from [konysyncMETAINFO] where scopename='" + objectServiceName?.Replace("'", "''") + "';";
        }

        internal static string GetUpdateQueryForMetaInfoTable(string objectServiceName, Dictionary<string, object> metaInfo)
        {
            // The SET list comes from GetUpdateQueryKeyValueFromFields, so metaInfo must hold at
            // least one field.
            return "UPDATE [konysyncMETAINFO] SET " + GetUpdateQueryKeyValueFromFields(metaInfo) + " WHERE scopename='" + objectServiceName?.Replace("'", "''") + "';";
        }

        /// <summary>
        /// Example: {a: x'y, b: null} gives a='x''y',b=''. Keys are written as-is, without
        /// brackets. The final Remove drops the trailing comma, so an empty dictionary throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static string GetUpdateQueryKeyValueFromFields(Dictionary<string, Object> fields)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in fields)
            {
                sb.Append(pair.Key).Append('=').Append('\'').Append(pair.Value?.ToString()?.Replace("'", "''")).Append('\'').Append(',');
            }

            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// For each non-empty action group, the records pass through the KSSyncDatabaseHelper
        /// method first, and only the records it returns become queries. forUploadSuccessObjects
        /// only changes how update records are written.
        /// </summary>
        internal static List<string> GetSQLDataQueriesForObject(KSSDKObject sdkObject, bool forUploadSuccessObjects)
        {
            List<string> sqlDataBulkQueries = new List<string>();
            foreach (List<KSSDKObjectRecord> records in sdkObject.ClassifiedRecordsWithAction.Values)
            {
                if (records.Count > 0)
                {
                    List<string> sqlDataBulkQueriesForRecords = GetSQLDataBulkQueriesForRecords(KSSyncDatabaseHelper.HandleRecordsWithPendingEditsFromDownloadResponseAndReturnRemainingRecords(records), forUploadSuccessObjects);
                    if (sqlDataBulkQueriesForRecords != null)
                    {
                        sqlDataBulkQueries.AddRange(sqlDataBulkQueriesForRecords);
                    }
                }
            }

            return sqlDataBulkQueries;
        }

        /// <summary>
        /// The action is read from the first record, so every record in the list is expected to
        /// share it, as the per-action groups do. Partial updates ignore the chunks and get one
        /// statement per record, and any other action produces no queries.
        /// </summary>
        private static List<string> GetSQLDataBulkQueriesForRecords(List<KSSDKObjectRecord> records, bool forUploadSuccessObjects)
        {
            List<string> sqlDataBulkQueries = new List<string>();
            if (records.Count > 0)
            {
                List<List<KSSDKObjectRecord>> chunks = GetChunks(records);
                KSSDKObjectRecordAction action = records[0].Action;
                switch (action)
                {
                    case KSSDKObjectRecordAction.create:
                        foreach (List<KSSDKObjectRecord> objectRecords in chunks)
                        {
                            sqlDataBulkQueries.Add(GetBulkCreateQueryForRecords(objectRecords));
                        }

                        break;
                    case KSSDKObjectRecordAction.delete:
                        foreach (List<KSSDKObjectRecord> objectRecords in chunks)
                        {
                            sqlDataBulkQueries.Add(GetBulkDeleteQueryForRecords(objectRecords));
                        }

                        break;
                    case KSSDKObjectRecordAction.partialupdate:
                        sqlDataBulkQueries.AddRange(GetBulkPartialUpdateQueryForRecords(records));
                        break;
                    case KSSDKObjectRecordAction.update:
                        foreach (List<KSSDKObjectRecord> objectRecords in chunks)
                        {
                            sqlDataBulkQueries.Add(GetBulkUpdateQueryForRecords(objectRecords, forUploadSuccessObjects));
                        }

                        break;
                }
            }

            return sqlDataBulkQueries;
        }

        /// <summary>
        /// chunkSize is SqliteMaxVariableNumber divided by the user plus meta column count, which
        /// caps the values per statement. Example: with a limit of 900 and 15 columns, chunkSize is
        /// 60, and 130 records split into 60, 60 and 10.
        /// </summary>
        private static List<List<KSSDKObjectRecord>> GetChunks(List<KSSDKObjectRecord> records)
        {
            int count = records.Count;
            int start = 0;
            int end = 0;
            int userColumnCount = records[0].ParentObject.Metadata.Attributes.Count;
            int metaColumnsCount = KSMetadataUtils.GetMetaAttributes(KSTableType.Main).Count;
            int totalColumns = userColumnCount + metaColumnsCount;
            int chunkSize = KSDatabaseConstants.SqliteMaxVariableNumber / totalColumns;
            List<List<KSSDKObjectRecord>> chunks = new List<List<KSSDKObjectRecord>>();
            while (count >= chunkSize)
            {
                end = start + chunkSize;
                List<KSSDKObjectRecord> chunk = records.GetRange(start, end - start);
                chunks.Add(chunk);
                start = end;
                count = count - chunkSize;
            }

            // The check start < records.Count keeps a record count that is an exact multiple of
            // chunkSize, such as 120 with chunkSize 60, from adding an empty final chunk.
            if (count >= 0 && start < records.Count)
            {
                end = start + count;
                List<KSSDKObjectRecord> chunk = records.GetRange(start, end - start);
                chunks.Add(chunk);
            }

            return chunks;
        }

        private static String GetBulkCreateQueryForRecords(List<KSSDKObjectRecord> records)
        {
            return GetBulkCreateQueryForRecords(records, KSTableType.Main);
        }

        /// <summary>
        /// Produces INSERT INTO &lt;table&gt; (&lt;columns&gt;)  VALUES (...), (...); for the given
        /// table type, or an empty string for an empty list.
        /// </summary>
        private static String GetBulkCreateQueryForRecords(List<KSSDKObjectRecord> records, KSTableType tableType)
        {
            string query = "";
            if (records.Count > 0)
            {
                string objectTableName = records[0].ParentObject.GetTableNameForTableType(tableType);
                query += "INSERT INTO ";
                query += objectTableName;
                query = query + " " + InsertQuerySubstringForRecords(records, tableType);
                query += ";";
            }

            return query;
        }

        /// <summary>
        /// The column order is the metadata attribute keys, then the meta attribute keys for the
        /// table type. The same list drives both the header and every row, so the values line up by
        /// position.
        /// </summary>
        private static string InsertQuerySubstringForRecords(List<KSSDKObjectRecord> records, KSTableType tableType)
        {
            StringBuilder sb = new StringBuilder("");
            if (records.Count > 0)
            {
                KSObjectMetadata metadata = records[0].ParentObject.Metadata;
                List<String> allColumnNames = new List<string>();
                IEnumerator iter = metadata.Attributes.Keys.GetEnumerator();
                while (iter.MoveNext())
                {
                    allColumnNames.Add(iter.Current.ToString());
                }

                List<String> metaColumnNames = new List<string>(KSMetadataUtils.GetMetaAttributes(tableType).Keys);
                allColumnNames.AddRange(metaColumnNames);
                sb.Append(InsertQueryCommaSeparatedValuesWithBracketsString(allColumnNames, false));
                sb.Append(" VALUES ").Append(InsertQueryColumnValuesStringForRecords(allColumnNames, records));
            }

            return sb.ToString();
        }

        private static string InsertQueryColumnValuesStringForRecords(List<String> columnNames, List<KSSDKObjectRecord> records)
        {
            StringBuilder sb = new StringBuilder("");
            int step = 0;
            foreach (KSSDKObjectRecord record in records)
            {
                sb.Append(InsertQueryColumnValuesStringForRecord(record, columnNames));
                if (step < records.Count - 1)
                {
                    sb.Append(", ");
                }

                step++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// A boolean column always goes through the boolean converter, even when its value is null.
        /// Any other null is written as the unquoted keyword null, and every other value is escaped
        /// with EscapedValueFor and single-quoted.
        /// </summary>
        private static string InsertQueryColumnValuesStringForRecord(KSSDKObjectRecord record, List<String> columnNames)
        {
            StringBuilder sb = new StringBuilder("(");
            int step = 0;
            foreach (string col in columnNames)
            {
                string currentseq = null;
                try
                {
                    object valueForColumnName = GetValueFromRecordForColumnName(record, col);
                    if (KSCommonUtils.IsColumnTypeBoolean(record, col))
                    {
                        sb.Append(KSSyncUtils.ConvertBooleanFieldValueToString(valueForColumnName));
                    }
                    else if (valueForColumnName == null)
                    {
                        sb.Append("null");
                    }
                    else
                    {
                        valueForColumnName = KSCommonUtils.EscapedValueFor(valueForColumnName.ToString());
                        sb.Append('\'').Append(valueForColumnName).Append('\'');
                    }
                }
                catch (Exception)
                {
                    sb.Append(currentseq);
                }

                if (step < columnNames.Count - 1)
                {
                    sb.Append(',');
                }

                step++;
            }

            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// The konysynchashsum column, matched case-insensitively, is read from the record
        /// metadata's Checksum, not from the record's own fields.
        /// </summary>
        private static object GetValueFromRecordForColumnName(KSSDKObjectRecord record, string columnName)
        {
            object valueForColumnName;
            if (columnName.Equals("konysynchashsum", StringComparison.OrdinalIgnoreCase))
            {
                valueForColumnName = record.RecordMetadata.Checksum;
            }
            else
            {
                valueForColumnName = record[columnName];
            }

            return valueForColumnName;
        }

        private static String GetBulkDeleteQueryForRecords(List<KSSDKObjectRecord> records)
        {
            return GetBulkDeleteQueryForRecords(records, KSTableType.Main);
        }

        /// <summary>
        /// Example: key id and records 1 and 2 give DELETE FROM &lt;table&gt; WHERE [id] = '1' OR
        /// [id] = '2';. With composite keys, SQL's AND binds tighter than OR, so each record's
        /// conditions group correctly without parentheses. An empty list returns an empty string.
        /// </summary>
        private static String GetBulkDeleteQueryForRecords(List<KSSDKObjectRecord> records, KSTableType tableType)
        {
            StringBuilder sb = new StringBuilder("DELETE FROM ");
            if (records.Count == 0)
            {
                sb = new StringBuilder("");
            }
            else
            {
                string objectTableName = records[0].ParentObject.GetTableNameForTableType(tableType);
                sb.Append(objectTableName).Append(" WHERE ");
                int step = 0;
                foreach (KSSDKObjectRecord record in records)
                {
                    sb.Append(WhereConditionForRecord(record));
                    if (step < records.Count - 1)
                    {
                        sb.Append(" OR ");
                    }

                    step++;
                }

                sb.Append(';');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds [key] = 'value' AND for each key, with quotes doubled, then drops the final " AND
        /// " (five characters). A record whose object has no key names yields an empty string.
        /// </summary>
        private static string WhereConditionForRecord(KSSDKObjectRecord record)
        {
            StringBuilder wherePartSb = new StringBuilder("");
            foreach (string key in record.ParentObject.Metadata.PrimaryKey.KeyNames)
            {
                object value = record[key];
                if (value != null)
                {
                    wherePartSb.Append("[").Append(key).Append("] = '").Append(GetEscapedSingleQuotesString(value.ToString())).Append("' AND ");
                }
                else
                {
                    wherePartSb.Append("[").Append(key).Append("] =null AND ");
                }
            }

            if (!string.IsNullOrWhiteSpace(wherePartSb.ToString()))
            {
                //remove the last AND from the string
                return wherePartSb.Remove(wherePartSb.Length - 5, 5).ToString();
            }

            return wherePartSb.ToString();
        }

        /// <summary>
        /// Partial updates are not chunked; each record gets its own UPDATE statement, in the order
        /// given.
        /// </summary>
        private static List<string> GetBulkPartialUpdateQueryForRecords(List<KSSDKObjectRecord> records)
        {
            List<string> queries = new List<string>();
            foreach (KSSDKObjectRecord record in records)
            {
                queries.Add(GetPartialUpdateQueryForRecord(record));
            }

            return queries;
        }

        private static string GetPartialUpdateQueryForRecord(KSSDKObjectRecord record)
        {
            return GetPartialUpdateQueryForRecord(record, KSTableType.Main);
        }

        /// <summary>
        /// Shape: UPDATE &lt;table&gt;  SET &lt;assignments&gt; WHERE &lt;key conditions&gt;;. The
        /// SET text already starts with a space, so two spaces precede SET.
        /// </summary>
        private static string GetPartialUpdateQueryForRecord(KSSDKObjectRecord record, KSTableType tableType)
        {
            StringBuilder sb = new StringBuilder("");
            string objectTableName = record.ParentObject.GetTableNameForTableType(tableType);
            sb.Append("UPDATE ");
            sb.Append(objectTableName);
            sb.Append(' ').Append(PartialUpdateQuerySubstringForRecord(record));
            sb.Append(" WHERE ").Append(WhereConditionForRecord(record));
            sb.Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Only non-null attributes are assigned, and the checksum is always assigned last, without
        /// escaping. Example: attributes a=1, b=null, c=true give [a] = '1',[c] = '&lt;boolean
        /// text&gt;',[konysynchashsum] = '&lt;checksum&gt;'.
        /// </summary>
        private static string PartialUpdateQuerySubstringForRecord(KSSDKObjectRecord record)
        {
            KSObjectMetadata metadata = record.ParentObject.Metadata;
            StringBuilder sb = new StringBuilder(" SET ");
            int step = 0;
            bool isOneUpdate = false;
            foreach (String col in metadata.Attributes.Keys)
            {
                string valueForCol = null;
                object value = record[col];
                if (value != null)
                {
                    if (KSCommonUtils.IsColumnTypeBoolean(record, col))
                    {
                        valueForCol = KSSyncUtils.ConvertBooleanFieldValueToString(value);
                    }
                    else
                    {
                        valueForCol = value.ToString();
                    }
                }

                if (valueForCol != null)
                {
                    sb.Append('[').Append(col).Append("] = '").Append(GetEscapedSingleQuotesString(valueForCol)).Append('\'');
                    isOneUpdate = true;
                    // A comma is added after an assignment unless it belongs to the last metadata
                    // attribute. A skipped null at the end therefore still leaves a comma after
                    // the previous assignment.
                    if (step < metadata.Attributes.Count - 1)
                    {
                        sb.Append(',');
                    }
                }

                step++;
            }

            // Adds the separator before the checksum only when the last assignment did not already
            // add one. This leaves exactly one comma whether or not the last attribute was null.
            if (isOneUpdate && sb[sb.Length - 1] != ',')
            {
                sb.Append(',');
            }

            sb.Append("[konysynchashsum] = '").Append(record.RecordMetadata.Checksum).Append('\'');
            return sb.ToString();
        }

        private static string GetBulkUpdateQueryForRecords(List<KSSDKObjectRecord> records, bool forUploadSuccessObjects)
        {
            return GetBulkUpdateQueryForRecords(records, forUploadSuccessObjects, KSTableType.Main);
        }

        /// <summary>
        /// In upload-success mode, the result joins one UPDATE per record into a single string,
        /// each keyed by the primary-key values. Otherwise it is one INSERT OR REPLACE of full rows
        /// for the whole chunk.
        /// </summary>
        private static string GetBulkUpdateQueryForRecords(List<KSSDKObjectRecord> records, bool forUploadSuccessObjects, KSTableType tableType)
        {
            StringBuilder sb = new StringBuilder("");
            if (records.Count > 0)
            {
                string objectTableName = records[0].ParentObject.GetTableNameForTableType(tableType);
                if (forUploadSuccessObjects)
                {
                    foreach (KSSDKObjectRecord record in records)
                    {
                        sb.Append(PrepareUpdatePrimaryKeyPartOfSqlQuery(record));
                    }
                }
                else
                {
                    sb.Append("INSERT OR REPLACE INTO ");
                    sb.Append(objectTableName);
                    sb.Append(' ').Append(InsertQuerySubstringForRecords(records));
                    sb.Append(';');
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Example: UPDATE &lt;table&gt; SET a='1',konysynchashsum='h' WHERE id = '5';. The
        /// assignments come first and the WHERE clause from the key helper follows.
        /// </summary>
        private static string PrepareUpdatePrimaryKeyPartOfSqlQuery(KSSDKObjectRecord record)
        {
            {
                string sql = "";
                string objectTableName = record.ParentObject.GetTableNameForTableType(KSTableType.Main);
                sql += "UPDATE " + objectTableName + " SET " + PrepareColumnNameValuePartOfSQLQueryForRecord(record) + PrepareWhereClauseForUpdationOfPksForRecord(record) + ";";
                return sql;
            }
        }

        private static String InsertQuerySubstringForRecords(List<KSSDKObjectRecord> records)
        {
            return InsertQuerySubstringForRecords(records, KSTableType.Main);
        }

        /// <summary>
        /// Collects the metadata attribute keys in enumeration order and hands them to the
        /// assignment builder. Meta columns are not included, apart from the checksum the builder
        /// adds itself.
        /// </summary>
        private static string PrepareColumnNameValuePartOfSQLQueryForRecord(KSSDKObjectRecord record)
        {
            KSObjectMetadata metadata = record.ParentObject.Metadata;
            List<String> allColumnNames = new List<string>();
            IEnumerator iter = metadata.Attributes.Keys.GetEnumerator();
            while (iter.MoveNext())
            {
                allColumnNames.Add(iter.Current.ToString());
            }

            return PrepareColumnValuePartOfSQLQueryByColumnNames(record, allColumnNames);
        }

        /// <summary>
        /// Each non-null column adds col='value', without brackets. An exception while reading a
        /// column is logged as a warning and that column is skipped.
        /// </summary>
        private static string PrepareColumnValuePartOfSQLQueryByColumnNames(KSSDKObjectRecord record, List<string> columnNames)
        {
            StringBuilder sb = new StringBuilder("");
            foreach (string col in columnNames)
            {
                try
                {
                    if (record[col] != null)
                    {
                        if (KSCommonUtils.IsColumnTypeBoolean(record, col))
                        {
                            sb.Append(col).Append("='").Append(KSSyncUtils.ConvertBooleanFieldValueToString(record[col])).Append("',");
                        }
                        else
                        {
                            sb.Append(col).Append("='").Append(GetEscapedSingleQuotesString(record[col].ToString())).Append("',");
                        }
                    }
                }
                catch (Exception e)
                {
                    KSSyncLogger.Instance.LogWarning(e.ToString());
                    //ignored. fields which are not in itemtable are not updated.
                }
            }

            // When a checksum exists it is written last, ending in "';", and the following Remove
            // drops the ';'. Otherwise the Remove drops the trailing comma. With no non-null
            // column and no checksum, the builder is empty and Remove throws. A space is then
            // appended before the WHERE clause.
            if (record.RecordMetadata.Checksum != null)
            {
                sb.Append("konysynchashsum='").Append(record.RecordMetadata.Checksum).Append("';");
            }

            sb.Remove(sb.Length - 1, 1);
            sb.Append(' ');
            return sb.ToString();
        }

        /// <summary>
        /// Example: keys [a, b] with values 1 and 2 give WHERE a = '1' AND b = '2'. Each value is
        /// looked up first under the key name prefixed with an underscore, then under the plain
        /// name.
        /// </summary>
        private static string PrepareWhereClauseForUpdationOfPksForRecord(KSSDKObjectRecord record)
        {
            StringBuilder sb = new StringBuilder("");
            List<String> pkNames = record.ParentObject.Metadata.PrimaryKey.KeyNames;
            if (pkNames != null && pkNames.Count > 0)
            {
                sb.Append("WHERE");

                for (int i = 0; i < pkNames.Count; i++)
                {
                    string primaryKeyColumnName = "_" + pkNames[i];
                    string pkTypeValue = null;
                    try
                    {
                        // Any exception from the indexer, or from calling ToString on a null
                        // value, leaves pkTypeValue null, so the plain-name lookup runs instead.
                        pkTypeValue = record[primaryKeyColumnName].ToString();
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    if (pkTypeValue == null)
                    {
                        pkTypeValue = record[pkNames[i]]?.ToString();
                    }

                    // The fatal log does not stop the statement. A null value still appends name =
                    // '', because the null-conditional Replace yields nothing.
                    if (pkTypeValue == null || pkTypeValue.Equals("null", StringComparison.OrdinalIgnoreCase))
                    {
                        KSSyncLogger.Instance.LogFatal("Invalid Upload success response with action partialUpdate" + " and with no or NULL primary key");
                    }

                    sb.Append(' ').Append(pkNames[i]).Append(" = '").Append(pkTypeValue?.Replace("'", "''")).Append('\'');
                    sb.Append(" AND");
                }

                if (pkNames.Count > 0)
                {
                    // Drops the trailing " AND" (four characters) added after the last key.
                    sb.Remove(sb.Length - 4, 4);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        ///     Creates the string for getting all the records of corresponding object.
        /// </summary>
        /// <param name="sdkObject"></param>
        /// The KSSDKObject object.
        /// <returns>getting all the records of corresponding object.</returns>
        public static string GetReadQueryForObject(KSSDKObject sdkObject)
        {
            // Selects every row and column of the object's Main table, with no filter.
            string sqlDataQuery = "SELECT * FROM " + sdkObject.GetTableNameForTableType(KSTableType.Main);
            return sqlDataQuery;
        }

        /// <summary>
        /// Builds a single statement for one record by its action, reusing the bulk builders on a
        /// one-element list. Update goes through the INSERT OR REPLACE mode, and an action outside
        /// the four cases returns null.
        /// </summary>
        public static string GetSQLDataQueryForRecord(KSSDKObjectRecord record)
        {
            string sqlDataQuery = null;
            switch (record.Action)
            {
                case KSSDKObjectRecordAction.update:
                    sqlDataQuery = GetUpdateQueryForRecord(record);
                    break;
                case KSSDKObjectRecordAction.create:
                    sqlDataQuery = GetCreateQueryForRecord(record);
                    break;
                case KSSDKObjectRecordAction.partialupdate:
                    sqlDataQuery = GetPartialUpdateQueryForRecord(record);
                    break;
                case KSSDKObjectRecordAction.delete:
                    sqlDataQuery = GetDeleteQueryForRecord(record);
                    break;
            }

            return sqlDataQuery;
        }

        private static String GetCreateQueryForRecord(KSSDKObjectRecord record)
        {
            return GetBulkCreateQueryForRecords(new List<KSSDKObjectRecord>
                                                    {record});
        }

        private static String GetDeleteQueryForRecord(KSSDKObjectRecord record)
        {
            return GetBulkDeleteQueryForRecords(new List<KSSDKObjectRecord>
                                                    {record});
        }

        private static string GetUpdateQueryForRecord(KSSDKObjectRecord record)
        {
            return GetBulkUpdateQueryForRecords(new List<KSSDKObjectRecord>
                                                    {record}, false);
        }

        /// <summary>
        /// This is the prepared-statement counterpart of GetSQLDataQueriesForObject, with the same
        /// filtering and grouping. It has no upload-success flag, so updates always become
        /// InsertOrReplace statements.
        /// </summary>
        internal static List<PreparedStatement> GetSQLDataPreparedStatementsForObject(KSSDKObject sdkObject)
        {
            List<PreparedStatement> sqlDataPreparedStatements = new List<PreparedStatement>();
            foreach (List<KSSDKObjectRecord> records in sdkObject.ClassifiedRecordsWithAction.Values)
            {
                if (records.Count > 0)
                {
                    List<PreparedStatement> sqlDataBulkQueriesForRecords = GetSQLDataBulkPreparedStatementsForRecords(KSSyncDatabaseHelper.HandleRecordsWithPendingEditsFromDownloadResponseAndReturnRemainingRecords(records));
                    if (sqlDataBulkQueriesForRecords != null)
                    {
                        sqlDataPreparedStatements.AddRange(sqlDataBulkQueriesForRecords);
                    }
                }
            }

            return sqlDataPreparedStatements;
        }

        /// <summary>
        /// The chunking and dispatch match the string version: the first record's action decides,
        /// partial updates get one statement per record, and other actions produce nothing.
        /// </summary>
        private static List<PreparedStatement> GetSQLDataBulkPreparedStatementsForRecords(List<KSSDKObjectRecord> records)
        {
            List<PreparedStatement> sqlDataBulkPreparedStatements = new List<PreparedStatement>();
            if (records.Count > 0)
            {
                List<List<KSSDKObjectRecord>> chunks = GetChunks(records);
                KSSDKObjectRecordAction action = records[0].Action;
                switch (action)
                {
                    case KSSDKObjectRecordAction.create:
                        foreach (List<KSSDKObjectRecord> objectRecords in chunks)
                        {
                            sqlDataBulkPreparedStatements.Add(GetBulkCreatePreparedStatementForRecords(objectRecords));
                        }

                        break;
                    case KSSDKObjectRecordAction.delete:
                        foreach (List<KSSDKObjectRecord> objectRecords in chunks)
                        {
                            sqlDataBulkPreparedStatements.Add(GetBulkDeletePreparedStatementForRecords(objectRecords));
                        }

                        break;
                    case KSSDKObjectRecordAction.partialupdate:
                        sqlDataBulkPreparedStatements.AddRange(GetBulkPartialUpdatePreparedStatementForRecords(records));
                        break;
                    case KSSDKObjectRecordAction.update:
                        foreach (List<KSSDKObjectRecord> objectRecords in chunks)
                        {
                            sqlDataBulkPreparedStatements.Add(GetBulkUpdatePreparedStatementForRecords(objectRecords));
                        }

                        break;
                }
            }

            return sqlDataBulkPreparedStatements;
        }

        private static PreparedStatement GetBulkCreatePreparedStatementForRecords(List<KSSDKObjectRecord> records)
        {
            return GetBulkCreatePreparedStatementForRecords(records, KSTableType.Main);
        }

        private static PreparedStatement GetBulkCreatePreparedStatementForRecords(List<KSSDKObjectRecord> records, KSTableType tableType)
        {
            return GetBulkPreparedStatementForRecords(records, tableType, true);
        }

        /// <summary>
        /// Column pairs of name and data type list the object attributes first, then the meta
        /// attributes for the table type. Each row follows that order: booleans always go through
        /// the converter, other nulls stay null, and everything else becomes a string. isBulkInsert
        /// picks the Create builder type, otherwise InsertOrReplace.
        /// </summary>
        private static PreparedStatement GetBulkPreparedStatementForRecords(List<KSSDKObjectRecord> records, KSTableType tableType, bool isBulkInsert)
        {
            PreparedStatement bulkInsertPreparedStatement = null;
            if (records.Count > 0)
            {
                IEnumerator iter = (records[0].ParentObject.Metadata.Attributes.Values).GetEnumerator();
                List<KeyValuePair<string, object>> allColumnNamesWithTypes = new List<KeyValuePair<string, object>>();
                var tempKV = new KeyValuePair<string, object>();
                KSObjectAttribute att = null;
                while (iter.MoveNext())
                {
                    att = iter.Current as KSObjectAttribute;
                    tempKV = new KeyValuePair<string, object>(att.Name, att.DataType);
                    allColumnNamesWithTypes.Add(tempKV);
                }

                iter = (KSMetadataUtils.GetMetaAttributes(tableType).Values).GetEnumerator();
                while (iter.MoveNext())
                {
                    att = iter.Current as KSObjectAttribute;
                    tempKV = new KeyValuePair<string, object>(att.Name, att.DataType);
                    allColumnNamesWithTypes.Add(tempKV);
                }

                List<List<Object>> valueRows = new List<List<object>>();

                foreach (KSSDKObjectRecord recordItem in records)
                {
                    var valueRow = new List<object>();
                    foreach (KeyValuePair<string, object> col in allColumnNamesWithTypes)
                    {
                        string columnName = col.Key.ToString();
                        object value = GetValueFromRecordForColumnName(recordItem, columnName);
                        if ((KSObjectAttributeDataType) col.Value == KSObjectAttributeDataType.Boolean)
                        {
                            valueRow.Add(KSSyncUtils.ConvertBooleanFieldValueToStringObject(value));
                        }
                        else if (value == null)
                        {
                            valueRow.Add(null);
                        }

                        else
                        {
                            value = value.ToString();
                            valueRow.Add(value.ToString());
                        }
                        
                    }
                    valueRows.Add(valueRow);
                }

                // The table name is the parent object's FullyQualifiedName, not
                // GetTableNameForTableType. The table type therefore only decides which meta
                // columns are included.
                string tableName = ((ICommonCapabilities) records[0].ParentObject).FullyQualifiedName;
                PreparedStatementBuilderType preparedStatementBuilderType = PreparedStatementBuilderType.Create;
                if (!isBulkInsert)
                {
                    preparedStatementBuilderType = PreparedStatementBuilderType.InsertOrReplace;
                }

                BasePreparedStatementBuilder preparedStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, preparedStatementBuilderType);
                // The column pairs and value rows are turned into one bulk value set, so a whole
                // chunk becomes a single multi-row statement.
                BulkInsertColumnValuesBuilder bulkInsertColumnValuesBuilder = CommonUtility.GetBulkInsertColumnValuesBuilder(allColumnNamesWithTypes, valueRows).Build();
                bulkInsertPreparedStatement = preparedStatementBuilder.AddBulkInsertColumnValues(bulkInsertColumnValuesBuilder).Build();
            }

            return bulkInsertPreparedStatement;
        }

        private static PreparedStatement GetBulkDeletePreparedStatementForRecords(List<KSSDKObjectRecord> records)
        {
            return GetBulkDeletePreparedStatementForRecords(records, KSTableType.Main);
        }

        /// <summary>
        /// The condition is AND across each record's primary-key attributes and OR between records,
        /// matching the string delete. Non-null key values are passed as strings and nulls as null.
        /// records[0] is read for the table name, so the list must be non-empty; GetChunks never
        /// yields an empty chunk.
        /// </summary>
        private static PreparedStatement GetBulkDeletePreparedStatementForRecords(List<KSSDKObjectRecord> records, KSTableType tableType)
        {
            WhereConditionBuilder whereConditionBuilder = new WhereConditionBuilder();
            for (int i = 0; i < records.Count; i++)
            {
                KSSDKObjectRecord record = records[i];
                ICollection primaryKeyAttributes = record.ParentObject.Metadata.PrimaryKey.Attributes;
                ConditionBuilder conditionBuilder = null;
                var j = 0;
                foreach (KSObjectAttribute pkAttribute in primaryKeyAttributes)
                {
                    string columnName = pkAttribute.Name;
                    object value = record[columnName];
                    if (value != null)
                    {
                        value = value.ToString();
                    }
                    conditionBuilder = CommonUtility.GetConditionBuilderForDelete(columnName, pkAttribute.DataType, value).Build();
                    whereConditionBuilder.AppendCondition(conditionBuilder);

                    if (j < primaryKeyAttributes.Count - 1)
                    {
                        whereConditionBuilder.AppendConjunction(ConjunctiveOperators.And);
                    }

                    j++;
                }

                if (i < records.Count - 1)
                {
                    whereConditionBuilder.AppendConjunction(ConjunctiveOperators.Or);
                }
            }

            return PreparedStatementBuilderFactory.GetPreparedStatementForTableName(((ICommonCapabilities) records[0].ParentObject).FullyQualifiedName, PreparedStatementBuilderType.Delete).AddWhereConditionBuilder(whereConditionBuilder)
                .Build();
        }

        private static List<PreparedStatement> GetBulkPartialUpdatePreparedStatementForRecords(List<KSSDKObjectRecord> records)
        {
            List<PreparedStatement> sqlDataBulkPreparedStatements = new List<PreparedStatement>();
            foreach (KSSDKObjectRecord record in records)
            {
                sqlDataBulkPreparedStatements.Add(GetPartialUpdatePreparedStatementForRecord(record));
            }

            return sqlDataBulkPreparedStatements;
        }

        private static PreparedStatement GetPartialUpdatePreparedStatementForRecord(KSSDKObjectRecord record)
        {
            return GetPartialUpdatePreparedStatementForRecord(record, KSTableType.Main);
        }

        /// <summary>
        /// The update list holds {name: value, "dataType": type} for each non-null attribute, and
        /// null attributes are left untouched. The where list holds every primary-key attribute,
        /// including those whose value is null.
        /// </summary>
        private static PreparedStatement GetPartialUpdatePreparedStatementForRecord(KSSDKObjectRecord record, KSTableType tableType)
        {
            BasePreparedStatementBuilder preparedStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(((ICommonCapabilities) record.ParentObject).FullyQualifiedName, PreparedStatementBuilderType.PartialUpdate);
            KSObjectMetadata metadata = record.ParentObject.Metadata;

            List<OrderedDictionary> updateColumnValueWithDataTypesMap = new List<OrderedDictionary>();
            foreach (KSObjectAttribute attribute in metadata.Attributes.Values)
            {
                object valueForCol = null;
                object value = record[attribute.Name];
                OrderedDictionary updateColumnValueWithDataTypes = new OrderedDictionary();

                if (value != null)
                {
                    if (attribute.DataType == KSObjectAttributeDataType.Boolean)
                    {
                        valueForCol = KSSyncUtils.ConvertBooleanFieldValueToStringObject(value);
                    }
                    else
                    {
                        valueForCol = value.ToString();
                    }
                }

                if (valueForCol != null)
                {
                    updateColumnValueWithDataTypes.Add(attribute.Name, valueForCol);
                    updateColumnValueWithDataTypes.Add("dataType", attribute.DataType);
                    updateColumnValueWithDataTypesMap.Add(updateColumnValueWithDataTypes);
                }
                
            }

            // The checksum column entry is always added, even when the record's Checksum is null.
            // Its type is Text.
            KSObjectAttribute checksumColumn = KSMetadataUtils.GetMetaObjectAttribute("konysynchashsum", KSObjectAttributeDataType.Text);
            updateColumnValueWithDataTypesMap.Add(new OrderedDictionary() { { checksumColumn.Name, record.RecordMetadata.Checksum }, { "dataType", checksumColumn.DataType } });

            List<OrderedDictionary> whereColumnValueWithDataTypesMap = new List<OrderedDictionary>();
            foreach (KSObjectAttribute pkAttribute in metadata.PrimaryKey.Attributes)
            {
                OrderedDictionary whereColumnValueWithDataTypes = new OrderedDictionary();
                object value = record[pkAttribute.Name];
                if (value != null)
                {
                    whereColumnValueWithDataTypes.Add(pkAttribute.Name, value.ToString());
                }
                else
                {
                    whereColumnValueWithDataTypes.Add(pkAttribute.Name, null);
                }

                whereColumnValueWithDataTypes.Add("dataType", pkAttribute.DataType);
                whereColumnValueWithDataTypesMap.Add(whereColumnValueWithDataTypes);
            }

            // The where map is added to the builder before the update-columns map, and the
            // statement targets the parent object's FullyQualifiedName.
            return preparedStatementBuilder.AddWhereConditionMap(whereColumnValueWithDataTypesMap).AddUpdateColumnsMap(updateColumnValueWithDataTypesMap).Build();
        }

        private static PreparedStatement GetBulkUpdatePreparedStatementForRecords(List<KSSDKObjectRecord> records)
        {
            return GetBulkUpdatePreparedStatementForRecords(records, KSTableType.Main);
        }

        /// <summary>
        /// Delegates to the shared bulk builder with isBulkInsert false, so the chunk becomes one
        /// InsertOrReplace statement. An empty list returns null.
        /// </summary>
        private static PreparedStatement GetBulkUpdatePreparedStatementForRecords(List<KSSDKObjectRecord> records, KSTableType tableType)
        {
            PreparedStatement bulkUpdatePreparedStatement = null;
            if (records.Count > 0)
            {
                records[0].ParentObject.GetTableNameForTableType(tableType);
                bulkUpdatePreparedStatement = GetBulkPreparedStatementForRecords(records, tableType, false);
            }

            return bulkUpdatePreparedStatement;
        }
    }
}
