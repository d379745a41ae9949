using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using WindowsDBHelper.Database;


/**
 * This class is used to build the "Insert" statements as an SQL insert using Prepared Statement concept
 * any queries that are different from "CREATE" query is considered as invalid.
 * Build of the queries and values are non static because each time an object has to be build uniquely.*/

namespace SDKCommons.Database.QueryBuilder
{
    /// <summary>
    /// Builds INSERT or INSERT OR REPLACE statements. Every clause other than insert values is
    /// refused with a warning and the builder is returned unchanged, so chained calls keep working.
    /// </summary>
    class CreatePreparedStatementBuilder : BasePreparedStatementBuilder
    {
        /// <summary>
        /// insertOrReplace only changes the prefix; the column and value parts are built the same
        /// way either way.
        /// </summary>
        internal CreatePreparedStatementBuilder(string tableName, bool insertOrReplace) : base(tableName)
        {
            if (insertOrReplace)
            {
                // The table name is put inside square brackets as it is, so a name that contains
                // "]" would end the quoting early.
                queryPrefix = "INSERT OR REPLACE INTO [" + tableName + "] ";
            }
            else
            {
                queryPrefix = "INSERT INTO [" + tableName + "] ";
            }
        }

        /// <summary>
        /// Gives a comma-separated list of "?" markers, for example 3 gives "?, ?, ?". A count of
        /// zero or less gives an empty string.
        /// </summary>
        private static string GetPlaceholderStringForCount(long numberOfPlaceHolders)
        {
            StringBuilder placeholders = new StringBuilder("");

            if (numberOfPlaceHolders > 0)
            {
                for (int i = 0; i < numberOfPlaceHolders; i++)
                {
                    placeholders.Append("?, ");
                }
                // Drops the trailing ", " left by the last pass of the loop.
                placeholders.Remove(placeholders.Length - 2, 2);
            }

            return placeholders.ToString();
        }

        /**
         * This method is used to add values for insert query.
         * Note: Where Condition is not required for insert query.
         * @param - whereConditionAsString.
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddWhereConditionAsString(string whereConditionAsString)
        {
            LoggerUtility.Instance.LogWarning("where condition can't be added for create builder");
            return this;
        }

        /**
	     * This method is used to add values for insert query.
	     * Note: Where Condition is not required for insert query.
	     * @param - whereConditionMap.
	     * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddWhereConditionMap(List<OrderedDictionary> whereConditionMap)
        {
            LoggerUtility.Instance.LogWarning("where condition can't be added for create builder");
            return this;
        }

        /**
	     * This method is used to add values for insert query.
	     * Note: OrderBy is not required for insert query.
	     * @param - orderByMap.
	     * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddOrderByMap(List<Dictionary<string, object>> orderByMap)
        {
            LoggerUtility.Instance.LogWarning("orderby condition can't be added for create builder");
            return this;
        }

        /**
	     * This method is used to add values for insert query.
	     * Note: Projection columns are not required for insert query.
	     * @param - projectionColumns.
	     * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddProjectionColumns(List<string> projectionColumns)
        {
            LoggerUtility.Instance.LogWarning("projection columns can't be added for create builder");
            return this;
        }

        /**
	     * This method is used to add values for insert query.
	     * Note: Like Condition is not required for insert query.
	     * @param - likeConditionMap.
	     * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddLikeConditionMap(List<OrderedDictionary> likeConditionMap)
        {
            LoggerUtility.Instance.LogWarning("like condition can't be added for create builder");
            return this;
        }

        /**
	     * This method is used to add values for insert query.
	     * Note: UpdateColumns are not required for insert query.
	     * @param - updateColumnsMap.
	     * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddUpdateColumnsMap(List<OrderedDictionary> updateColumnsMap)
        {
            LoggerUtility.Instance.LogWarning("update columns can't be added for create builder");
            return this;
        }

        /**
	     * This method is used to add values for insert query.
	     * Note: Insert values are handled by the base builder.
	     * @param - insertValuesMap.
	     * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddInsertValuesMap(List<OrderedDictionary> insertValuesMap)
        {
            return base.AddInsertValuesMap(insertValuesMap);
        }

        public override PreparedStatement Build()
        {
            LoggerUtility.Instance.LogTrace("Building Create Preparedstatement");
            try
            {
                // A bulk insert builder brings its own columns and values, so insertValuesMap is
                // only validated when no bulk builder is set.
                if (bulkInsertColumnValuesBuilder == null)
                    ValidateInsertOrUpdateColumnsMap(insertValuesMap);
                string query = BuildQuery();

                // The placeholders are filled in order from GetPreparedStatementValues, so their
                // order has to match the column order from BuildColumnNamesSubstring.
                statement = new CUDPreparedStatement(query, GetPreparedStatementValues());
            }
            catch (DatabaseException e)
            {
                string message = ("Building of query failed: Error : Invalid insertValueMap, " + e.ToString());
                LoggerUtility.Instance.LogError(message);
                // A DatabaseException is logged and rethrown, so callers still get the original
                // error code.
                throw e;
            }
            catch (Exception e)
            {
                string message = ("Building of query failed: Error :" + e.ToString());
                LoggerUtility.Instance.LogError(message);
                // Any other failure is wrapped as database error 2902 and the original exception
                // is kept as the inner exception.
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError,
                        $"An error occurred while building queries: {e.Message}", e);
            }
            return statement;
        }

        private string BuildQuery()
        {
            StringBuilder queryBuilder = new StringBuilder(queryPrefix);
            // Without a bulk builder, the query is made from the column list and then one
            // placeholder per map entry.
            if (bulkInsertColumnValuesBuilder == null)
            {
                queryBuilder.Append(BuildColumnNamesSubstring()).Append(BuildValuesSubstring());
            }
            else
            {
                queryBuilder.Append(bulkInsertColumnValuesBuilder.GetQuery());
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Each OrderedDictionary gives one column, taken from its first key; any further keys are
        /// ignored. For example, two maps keyed "id" and "name" give "([id], [name]) ".
        /// </summary>
        private string BuildColumnNamesSubstring()
        {
            StringBuilder columnNamesSubstring = new StringBuilder("(");
            System.Collections.IEnumerator currentInsertValueEnumerator = null;

            foreach (OrderedDictionary insertValue in insertValuesMap)
            {
                currentInsertValueEnumerator = insertValue.Keys.GetEnumerator();
                // A map with no keys adds no column, and BuildValuesSubstring skips it too.
                if (currentInsertValueEnumerator.MoveNext())
                {
                    var currentKey = currentInsertValueEnumerator.Current;
                    columnNamesSubstring.Append("[").Append(currentKey).Append("], ");
                }
            }

            // Drops the trailing ", ". With no columns at all, this removes the opening "(" plus
            // one more character instead.
            columnNamesSubstring.Remove(columnNamesSubstring.Length - 2, 2);
            columnNamesSubstring.Append(") ");

            return columnNamesSubstring.ToString();
        }

        private string BuildValuesSubstring()
        {
            // The placeholder count is the number of non-empty maps in insertValuesMap, the same
            // maps that give the column names.
            string placeholders = QueryBuilderUtility.GetPlaceholderStringForCount(insertValuesMap.FindAll(map => map.Count > 0).Count);

            return new StringBuilder("VALUES").Append(Constants.STRING_SPACE).Append("(").
            Append(placeholders).Append(")").Append(Constants.STRING_SPACE).ToString();
        }
        /**
         * This method is used to add values for insert query.
         * Note: Where Condition is not required for insert query.
         * @param - whereConditionBuilder.
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddWhereConditionBuilder(WhereConditionBuilder whereConditionBuilder)
        {
            LoggerUtility.Instance.LogWarning("Where condition builder can't be added for Create Builder.");
            return this;
        }
        /**
         * This method is used to add limit condition for the query.
         * Note: Limit Condition is not required for insert query.
         * @param - limit and offset for limit
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddLimitCondition(int limit, int offsetForLimit)
        {
            LoggerUtility.Instance.LogWarning("Limit condition can't be added for Create Builder.");
            return this;
        }
    }
}
