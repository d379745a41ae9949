/*
 * Builds an UPDATE statement with bound placeholders from an update-columns map plus optional
 * where and like conditions. Setters for order-by, projection, insert values, limit and bulk
 * insert only log a warning and return the builder unchanged, so chained calls keep working. The
 * remaining setters delegate to the base class, which stores the maps. Build validates the stored
 * maps, assembles the SQL text and wraps it with the collected values in a CUDPreparedStatement.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using SDKCommons.Database.Constants;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using WindowsDBHelper.Database;

namespace SDKCommons.Database.QueryBuilder
{
    internal class UpdatePreparedStatementBuilder : BasePreparedStatementBuilder
    {
        internal UpdatePreparedStatementBuilder(string tableName) : base(tableName)
        {
            // The prefix is fixed at construction; for example, table users gives "UPDATE [users]
            // SET ".
            queryPrefix = "UPDATE [" + tableName + DatabaseConstants.CloseSquareBracket + DatabaseConstants.Space + "SET ";
        }

        public override BasePreparedStatementBuilder AddOrderByMap(List<Dictionary<string, object>> orderByMap)
        {
            LoggerUtility.Instance.LogWarning("orderby condition can't be added for create builder");
            return this;
        }

        public override BasePreparedStatementBuilder AddProjectionColumns(List<string> projectionColumns)
        {
            LoggerUtility.Instance.LogWarning("projection columns can't be added for update builder");
            return this;
        }

        public override BasePreparedStatementBuilder AddInsertValuesMap(List<OrderedDictionary> insertValuesMap)
        {
            LoggerUtility.Instance.LogWarning("insertValues map can't be added for update builder");
            return this;
        }

        public override BasePreparedStatementBuilder AddLikeConditionMap(List<OrderedDictionary> likeConditionMap)
        {
            return base.AddLikeConditionMap(likeConditionMap);
        }

        public override BasePreparedStatementBuilder AddUpdateColumnsMap(List<OrderedDictionary> updateColumnsMap)
        {
            return base.AddUpdateColumnsMap(updateColumnsMap);
        }

        public override BasePreparedStatementBuilder AddWhereConditionAsString(string whereConditionAsString)
        {
            return base.AddWhereConditionAsString(whereConditionAsString);
        }

        public override BasePreparedStatementBuilder AddWhereConditionMap(List<OrderedDictionary> whereConditionMap)
        {
            return base.AddWhereConditionMap(whereConditionMap);
        }

        public override PreparedStatement Build()
        {
            LoggerUtility.Instance.LogTrace("Building Update Preparedstatement");

            try
            {
                // Validation runs before query assembly, so a rejected map stops the build before
                // any SQL text is produced.
                ValidateInsertOrUpdateColumnsMap(updateColumnsMap);
                ValidateListOfMaps(whereConditionMap);
                ValidateListOfMaps(likeConditionMap);
                string query = BuildQuery();
                statement = new CUDPreparedStatement(query, GetPreparedStatementValues());
            }
            catch (DatabaseException dbException)
            {
                // A DatabaseException from validation or building is logged and rethrown with its
                // original code.
                LoggerUtility.Instance.LogError("Building of query failed: Error : Invalid UpdateColumnsMap or whereCondition or likeCondition, " + dbException.ToString());
                throw dbException;
            }
            catch (System.Exception ex)
            {
                LoggerUtility.Instance.LogError("Building of query failed: Error :" + ex.ToString());
                // Any other failure is wrapped with the generic query-builder code; its message is
                // the generic builder text, a colon and the original message, and the original
                // exception becomes the inner exception.
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, string.Format("{0}: {1}", DatabaseErrorMessages.InternalGenericQueryBuilderErrorCode, ex.Message), ex);
            }

            // Returns the statement held in the inherited field, so the statement stays on the
            // builder after Build.
            return statement;
        }

        private string BuildQuery()
        {
            // The pieces are joined with no separators, so any spacing between the SET list and
            // the WHERE part must come from the base helpers.
            return queryPrefix + BuildUpdateColumnsClause() + BuildWhereCondition();
        }

        private string BuildUpdateColumnsClause()
        {
            // Passes "=" as the separator between each column and its placeholder and "," as the
            // separator between columns.
            return GetColumnAndPlaceholderSubstring(updateColumnsMap, "=", ",");
        }

        public override BasePreparedStatementBuilder AddLimitCondition(int limit, int offsetForLimit)
        {
            LoggerUtility.Instance.LogWarning("Limit condition can't be added for Update Builder.");
            return this;
        }

        public override BasePreparedStatementBuilder AddBulkInsertColumnValues(BulkInsertColumnValuesBuilder bulkInsertColumnValues)
        {
            LoggerUtility.Instance.LogWarning("bulkInsertColumnValuesBuilder condition can't be added for Update Builder.");
            return this;
        }
    }
}
