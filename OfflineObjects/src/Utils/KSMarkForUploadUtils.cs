/*
 * Builds the SQL that marks deferred records for upload and the SQL that finds them.
 * BuildUpdatePreparedStatement produces one update per deferred change-type code, rewriting that
 * code to its non-deferred action. Each update keeps any primary-key, where-condition and string
 * criteria taken from the options. GetSelectPreparedStatementForDeferredRecords reads the history
 * table for rows carrying any deferred code and groups them by primary key columns. Both expect
 * object metadata under the metadata key of the options, and both turn builder DatabaseExceptions
 * into KSOfflineObjectsException.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.ObjectModel;
using SDKCommons.CommonUtility;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;

namespace OfflineObjects.Utils
{
    /// <summary>
    /// Utility class for mark for upload operations.
    /// </summary>
    internal static class KSMarkForUploadUtils
    {
        /// <summary>
        /// Changetype to be marked for upload
        /// </summary>
        internal static string GetDefferedActionCodesAsString()
        {
            // Joins the four deferred codes with quote-comma-quote but leaves off the outer
            // quotes, which the caller adds with "('" and "')". If the codes were 5, 6, 7 and 8,
            // this returns 5','6','7','8 and the IN list becomes ('5','6','7','8').
            return (int)KSSDKObjectRecordAction.deferredupdate +
                                "','" + (int)KSSDKObjectRecordAction.deferredcreate +
                                "','" + (int)KSSDKObjectRecordAction.deferreddelete +
                                "','" + (int)KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates;
        }


        /// <summary>
        /// Builds Update prepared statement for marking the object for deferred upload
        /// </summary>
        /// <param name="options">map which represents all queryparams</param>
        /// <param name="tableType">type of the table</param>
        /// <returns>prepared statement object</returns>
        internal static List<PreparedStatement> GetPreparedStatementToMarkForUpload(Dictionary<string, object> options, KSTableType tableType)
        {
            // The deferred code list has four entries, so each call returns four update
            // statements.
            return BuildUpdatePreparedStatement(options, tableType);
        }


        //Makes update prepared statements for the given table type
        private static List<PreparedStatement> BuildUpdatePreparedStatement(Dictionary<string, object> options,
            KSTableType tableType)
        {
            var updatestatementList = new List<PreparedStatement>();
            // Metadata must be present, because its FullyQualifiedName is read inside the loop
            // without a null check.
            DictionaryUtility.TryGetValue(options, KSConstants.Metadata, out KSObjectMetadata objectMetadata);
            Dictionary<string, object> whereConditions;
            List<OrderedDictionary> queryPrimaryKeyColumns = new List<OrderedDictionary>();
            if (options.ContainsKey(KSPublicConstants.CrudOptionPrimaryKeys))
            {
                // Primary key values replace the initial empty list, and where-condition values
                // are appended after them, so both sets of conditions go into every statement.
                queryPrimaryKeyColumns = KSCommonUtils.ConvertToOrderedKeyValuePairs(options[KSPublicConstants.CrudOptionPrimaryKeys] as Dictionary<string, object>, objectMetadata);
            }
            if (options.ContainsKey(KSPublicConstants.CrudOptionWhereCondition))
            {
                whereConditions = options[KSPublicConstants.CrudOptionWhereCondition] as Dictionary<string, object>;
                queryPrimaryKeyColumns.AddRange(KSCommonUtils.ConvertToOrderedKeyValuePairs(whereConditions, objectMetadata));
            }


            try
            {
                // Iteration follows deferredActionCodes: create, update, delete, then the deferred
                // no-intermediate-updates code.
                foreach (int action in deferredActionCodes)
                {
                    int baseORMAction;
                    // The deferred no-intermediate-updates code has its own non-deferred
                    // counterpart. Every other code is mapped through
                    // GetBaseORMActionFromRecordActionCode.
                    if (action == (int)KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates)
                    {
                        baseORMAction = (int)KSSDKObjectRecordAction.dontTrackIntermediateUpdates;
                    }
                    else
                    {
                        baseORMAction = KSCommonUtils.GetBaseORMActionFromRecordActionCode(action);
                    }
                    string fullQualifiedTableName = KSCommonUtils.GetSQLTableName(objectMetadata.FullyQualifiedName, tableType);



                    BasePreparedStatementBuilder baseStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(
                                fullQualifiedTableName, PreparedStatementBuilderType.Update);

					// The SET clause gives the change-type column the non-deferred action, typed
					// as integer.
					OrderedDictionary updateColumnMap = new OrderedDictionary
					{
						{ KSDatabaseConstants.LordevelSyncChangeType, baseORMAction },
						{ KSConstants.Datatype, KSObjectAttributeDataType.Integer }
					};

					List<OrderedDictionary> updateColumnsMaps = new List<OrderedDictionary>
					{
						updateColumnMap
					};

					// This condition limits each update to rows that still hold the deferred code
					// of the current pass.
					OrderedDictionary whereConditionMap = new OrderedDictionary
					{
						{ KSDatabaseConstants.LordevelSyncChangeType, action },
						{ KSConstants.Datatype, KSObjectAttributeDataType.Integer }
					};
					// The shared condition list is extended for this pass only. Build runs before
					// the removal below, so the built statement still includes this change-type
					// condition.
					queryPrimaryKeyColumns.Add(whereConditionMap);

					baseStatementBuilder.AddUpdateColumnsMap(updateColumnsMaps).AddWhereConditionMap(queryPrimaryKeyColumns);
                    // add condition from load criteria
                    if (options.ContainsKey(KSPublicConstants.CrudOptionWhereConditionAsAString))
                    {
                        // The load-criteria string is added on top of the map conditions on every
                        // pass.
                        baseStatementBuilder.AddWhereConditionAsString(options[KSPublicConstants.CrudOptionWhereConditionAsAString] as string);
                    }


                    updatestatementList.Add(baseStatementBuilder.Build());
                    // Without this removal, the next pass would also carry this pass's change-type
                    // condition.
                    queryPrimaryKeyColumns.Remove(whereConditionMap);
                }
            }
            catch (DatabaseException db)
            {
                throw new KSOfflineObjectsException(db.ErrorCode, db.Domain, db.Message, db);
            }
            return updatestatementList;
        }


        internal static PreparedStatement GetSelectPreparedStatementForDeferredRecords(Dictionary<string, object> options, List<string> primaryKeyList)
        {
            // Uses the indexer, so a missing metadata key throws KeyNotFoundException, and a value
            // of another type becomes null.
            var objectMetadata = options[KSConstants.Metadata] as KSObjectMetadata;


            try
            {
                // Always reads the history table; no table type is taken from the caller.
                string fullQualifiedTableName = KSCommonUtils.GetSQLTableName(objectMetadata.FullyQualifiedName, KSTableType.History);

                BasePreparedStatementBuilder baseStatementBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(
                       fullQualifiedTableName, PreparedStatementBuilderType.Read);

                // For primary keys id and ver, the text reads: change-type column IN ('codes'),
                // then the KSConstants.GroupBy text with [id], [ver]. Each key therefore appears
                // once, however many deferred history rows it has.
                string whereCondition = string.Concat(KSDatabaseConstants.LordevelSyncChangeType, " ", KSDatabaseConstants.SqlIn + " " +
                                     "('" +
                                     KSMarkForUploadUtils.GetDefferedActionCodesAsString() + "') " + BuildGroupByStatementForPrimaryKeys(primaryKeyList));


                // Only the primary key columns are projected, which matches the grouping columns.
                baseStatementBuilder.AddProjectionColumns(primaryKeyList).AddWhereConditionAsString(whereCondition);

                return baseStatementBuilder.Build();
            }
            catch (DatabaseException db)
            {
                throw new KSOfflineObjectsException(db.ErrorCode, db.Domain, db.Message, db);
            }
        }

        private static string BuildGroupByStatementForPrimaryKeys(List<string> primaryKeyList)
        {
            var query = new StringBuilder();
            // A null or empty key list yields an empty string, which leaves the query ungrouped.
            if (primaryKeyList != null && primaryKeyList.Count > 0)
            {
                query.Append(KSConstants.GroupBy);
                for (int i = 0; i < primaryKeyList.Count; i++)
                {
                    if (i > 0)
                    {
                        query.Append(", ");
                    }
                    // Each column name is wrapped in square brackets, and columns after the first
                    // are separated by a comma and a space.
                    query.Append("[");
                    query.Append(primaryKeyList[i]);
                    query.Append("]");
                }
            }
            return query.ToString();
        }

        // deffered Record action codes
        private static List<int> deferredActionCodes = new List<int>()
        {
            (int)KSSDKObjectRecordAction.deferredcreate,
            (int)KSSDKObjectRecordAction.deferredupdate,
            (int)KSSDKObjectRecordAction.deferreddelete,
            (int)KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates
        };
    }
}
