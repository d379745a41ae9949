/*
 * Builds SELECT prepared statements for one table. Callers set projection columns, where or like
 * conditions, order-by entries and a limit through the chained Add methods. Build then validates
 * those inputs, assembles the query text and pairs it with a string array of bound values in a
 * SelectPreparedStatement. The query pieces are appended in a fixed order: projection, FROM,
 * where, ORDER BY, LIMIT. The value array follows that same order, with the limit and offset last.
 * Insert values and update columns are refused with a warning.
 */
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using WindowsDBHelper.Database;

/**
 * This class is used to build the "Select" statements as an SQL select using Prepared Statement concept
 * any queries that are different from "SELECT" query is considered as invalid.
 * Build of the queries and values are non static because each time an object has to be build uniquely."*/
namespace SDKCommons.Database.QueryBuilder
{
    class ReadPreparedStatementBuilder : BasePreparedStatementBuilder
    {

        /// <summary>
        /// Sets a plain SELECT prefix; BuildQuery appends the projection list directly after it.
        /// </summary>
        internal ReadPreparedStatementBuilder(string tableName) : base(tableName)
        {
            queryPrefix = "SELECT ";
        }

        /// <summary>
        /// A distinct value of true gives SELECT DISTINCT, which is what the factory uses for
        /// ReadDistinct.
        /// </summary>
        internal ReadPreparedStatementBuilder(string tableName, bool distinct) : base(tableName)
        {
            queryPrefix = (distinct ? "SELECT DISTINCT " : "SELECT ");
        }


        /// <summary>
        /// Turns each condition map into one bound value: the value under its first key,
        /// stringified and stored at that map's position in the list. A map with no keys leaves a
        /// null slot. A null value makes ToString throw, and Build wraps that in a
        /// DatabaseException. Example: [{id: 5}, {name: "x"}] gives ["5", "x"].
        /// </summary>
        static string[] GetStringifiedValuesArrayForPreparedStatements(List<OrderedDictionary> mapToBeConverted)
        {
            string[] stringifiedValues = new string[mapToBeConverted.Count];

            IEnumerator keySetIterator = null;

            foreach (OrderedDictionary mapElement in mapToBeConverted)
            {
                keySetIterator = mapElement.Keys.GetEnumerator();
                if (keySetIterator.MoveNext())
                {
                    Object temp = mapElement[keySetIterator.Current.ToString()];

                    stringifiedValues[mapToBeConverted.IndexOf(mapElement)] = temp.ToString();
                }
            }

            return stringifiedValues;
        }

        /// <summary>
        /// Returns the SQL sort suffix for one order-by map. The loop keeps the value of the last
        /// key, so each map is meant to hold a single column. A value that is not a string, is
        /// blank or is not recognised falls back to "ASC ". Matching ignores case, so "desc" gives
        /// "DESC " and "asc_ignorecase" gives "COLLATE NOCASE ASC ".
        /// </summary>
        private static string GetSortOrder(Dictionary<string, object> map)
        {
            ICollection ocKeys = map.Keys;
            string msKey = null, sortType = null, msValue = "ASC ";
            foreach (string Key in ocKeys)
            {
                msKey = Key;
                sortType = map[msKey] as string;
            }
            if (sortType != null && !String.IsNullOrWhiteSpace(sortType))
            {
                if (sortType.Equals("DESC", StringComparison.OrdinalIgnoreCase))
                {
                    msValue = "DESC ";
                }
                else if (sortType.Equals("ASC_IGNORECASE", StringComparison.OrdinalIgnoreCase))
                {
                    msValue = "COLLATE NOCASE ASC ";
                }
                else if (sortType.Equals("DESC_IGNORECASE", StringComparison.OrdinalIgnoreCase))
                {
                    msValue = "COLLATE NOCASE DESC ";
                }
            }
            return msValue;
        }

        /**
         * This method is used to add values for read query.
         * Note: Insert Values is not required for read query.
         * @param - insertValuesMap.
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddInsertValuesMap(List<OrderedDictionary> insertValuesMap)
        {
            // Read queries take no insert values. The call is logged and ignored, and returning
            // this keeps a call chain going.
            LoggerUtility.Instance.LogWarning("insert values dictionary can't be added for read builder");
            return this;
        }

        public override BasePreparedStatementBuilder AddLikeConditionMap(List<OrderedDictionary> likeConditionMap)
        {
            return base.AddLikeConditionMap(likeConditionMap);
        }

        public override BasePreparedStatementBuilder AddOrderByMap(List<Dictionary<string, object>> orderByMap)
        {
            return base.AddOrderByMap(orderByMap);
        }

        public override BasePreparedStatementBuilder AddProjectionColumns(List<string> projectionColumns)
        {
            return base.AddProjectionColumns(projectionColumns);
        }

        /**
         * This method is used to add values for Read query.
         * Note: UpdateColumns can not be added for Read query.
         * @param - updateColumnsMap.
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddUpdateColumnsMap(List<OrderedDictionary> updateColumnsMap)
        {
            LoggerUtility.Instance.LogWarning("update columns can't be added for read builder");
            return this;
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
            LoggerUtility.Instance.LogTrace("Building Read Preparedstatement");
            try
            {
                // The four inputs are validated only when the base class's SkipValidation returns
                // false. The query and values are built either way.
                if (!SkipValidation())
                {
                    ValidateListOfMaps(whereConditionMap);
                    ValidateListOfMaps(likeConditionMap);
                    ValidateListOrderByMap(orderByMap);
                    ValidateProjectionColumns(projectionColumns);
                }
                string query = BuildQuery();

                statement = new SelectPreparedStatement(query, GetPreparedStatementValuesForRead());
            }
            catch (DatabaseException e)
            {
                // Validation errors are logged and rethrown unchanged. Any other failure, such as
                // a null condition value, is wrapped in a DatabaseException with the generic
                // query-builder error code.
                string message = ("Building of query failed: Error : Invalid WhereCondition or LikeCondition or projectionColumns or OrderByMap, " + e.ToString());
                LoggerUtility.Instance.LogError(message);
                throw e;
            }
            catch (Exception e)
            {
                string message = ("Building of query failed: Error :" + e.ToString());
                LoggerUtility.Instance.LogError(message);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError,
                        $"An error occurred while building queries: {e.Message}", e);
            }
            return statement;
        }
        /// <summary>
        /// A null list is allowed. For a List&lt;Dictionary&lt;string, object&gt;&gt;, the type
        /// test fails only for a null element, so this check rejects lists that contain null.
        /// </summary>
        private void ValidateListOrderByMap(List<Dictionary<string, object>> mapList)
        {
            if (mapList == null)
            {
                return;
            }
            foreach (var map in mapList)
            {
                if (map is Dictionary<string, object> == false)
                {
                    string message = "An element in the List is null or not an instance of Dictionary";
                    LoggerUtility.Instance.LogError(message);
                    throw new DatabaseException(DatabaseErrorCodes.InternalInvalidInputErrorCode, ErrorDomains.DatabaseError,
                        $"Validation failed in prepared statement builder: {message}");
                }
            }
        }

        /// <summary>
        /// Only one source of condition values is used, in this order of precedence: the
        /// where-condition builder, then a non-empty where map, then a non-empty like map. When
        /// none is set, the array stays empty.
        /// </summary>
        private string[] GetPreparedStatementValuesForRead()
        {
            string[] values = new string[0];
            if (whereConditionBuilder != null)
            {
                values = GetStringifiedValuesArrayFromListOfPairs(whereConditionBuilder.ValuesWithType);
            }
            else if ((whereConditionMap != null) && (whereConditionMap.Count > 0))
            {
                values = GetStringifiedValuesArrayForPreparedStatements(whereConditionMap);
            }
            else if ((likeConditionMap != null) && (likeConditionMap.Count > 0))
            {
                values = GetStringifiedValuesArrayForPreparedStatements(likeConditionMap);
            }

            // int.MaxValue means no limit was set. Otherwise the limit and offset go last,
            // matching the LIMIT ? OFFSET ? placeholders that BuildLimitClause places at the end
            // of the query.
            if (limit != int.MaxValue)
            {
                values = AddLimitValuesToExistingValues(values);
            }
            return values;
        }

        private string BuildQuery()
        {
            // For projection [id, name] on table T, the text begins "SELECT [id], [name] FROM [T]
            // ". It is followed by the base BuildWhereCondition output, then the order-by and
            // limit clauses, each empty when unset.
            string query = queryPrefix + BuildProjectionColumnSubstring() + " FROM [" + tableName + "] " + BuildWhereCondition() + BuildOrderByClause() + BuildLimitClause();
            return query;
        }

        private string BuildProjectionColumnSubstring()
        {
            StringBuilder projectionColumnSubstring = new StringBuilder();
            // With no columns, or an empty list, the query selects every column via the asterisk.
            // Otherwise each name is bracketed and the trailing comma and space are trimmed, so
            // [id, name] becomes "[id], [name]".
            if (projectionColumns != null && projectionColumns.Count > 0)
            {
                foreach (string projectionColumn in projectionColumns)
                {
                    projectionColumnSubstring.Append("[").Append(projectionColumn).Append(Constants.STRING_RIGHT_SQUARE_BRACKET)
                        .Append(Constants.STRING_COMMA).Append(Constants.STRING_SPACE);
                }
                projectionColumnSubstring.Remove(projectionColumnSubstring.Length - 2, 2);
            }
            else
            {
                projectionColumnSubstring.Append(Constants.STRING_ASTERISK);
            }

            return projectionColumnSubstring.ToString();
        }

        private string BuildOrderByClause()
        {
            LoggerUtility.Instance.LogTrace("Start");

            StringBuilder orderByClause = new StringBuilder();
            // Each map contributes its first key as the column plus the suffix from GetSortOrder.
            // For example, {name: "DESC"} then {id: null} gives "ORDER BY [name] DESC , [id] ASC "
            // after the final two-character trim.
            if ((orderByMap != null) && (orderByMap.Count > 0))
            {
                orderByClause.Append("ORDER BY ");
                string currentKeyAsString = null;
                IEnumerator currentKeyEnumerator = null;
                foreach (var orderByElement in orderByMap)
                {
                    currentKeyEnumerator = orderByElement.Keys.GetEnumerator();
                    if (currentKeyEnumerator.MoveNext())
                    {
                        currentKeyAsString = currentKeyEnumerator.Current.ToString();
                        orderByClause.Append("[").Append(currentKeyAsString).Append("] ").Append(GetSortOrder(orderByElement)).
                        Append(", ");


                    }
                }
                orderByClause.Remove(orderByClause.Length - 2, 2);
            }
            return orderByClause.ToString();
        }

        private string BuildLimitClause()
        {
            if (limit != int.MaxValue)
            {
                return "LIMIT ? OFFSET ? ";
            }
            return string.Empty;
        }

        /// <summary>
        /// Drops the SQLDataType half of each pair and stringifies only the value with
        /// Convert.ToString, keeping the order of the list.
        /// </summary>
        static string[] GetStringifiedValuesArrayFromListOfPairs(List<KeyValuePair<SQLDataType, object>> listOfPairs)
        {
            string[] stringifiedValues = new string[listOfPairs.Count];

            for (int i = 0; i < listOfPairs.Count; i++)
            {
                stringifiedValues[i] = Convert.ToString(listOfPairs[i].Value);
            }
            return stringifiedValues;
        }

        /// <summary>
        /// Copies the existing values and appends the limit, then the offset. For values ["5"],
        /// limit 10 and offset 20, the result is ["5", "10", "20"]. Null or empty input yields just
        /// the two limit values.
        /// </summary>
        private string[] AddLimitValuesToExistingValues(string[] values)
        {
            List<string> limitArgs = new List<string>();
            if ((values == null) || (values.Length == 0))
            {
                limitArgs = new List<string>();
            }
            else
            {
                limitArgs.AddRange(values);
            }

            limitArgs.Add(limit.ToString());
            limitArgs.Add(offsetForLimit.ToString());

            return limitArgs.ToArray();
        }
    }
}
