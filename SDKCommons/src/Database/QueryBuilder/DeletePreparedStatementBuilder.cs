using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using WindowsDBHelper.Database;

/**
 * This class is used to build the "DELETE" statements as an SQL delete using Prepared Statement concept
 * any queries that are different from "DELETE" query is considered as invalid.
 * Build of the queries and values are non static because each time an object has to be build uniquely.*/

namespace SDKCommons.Database.QueryBuilder
{
    /// <summary>
    /// Builds DELETE statements. Only where and like conditions are accepted; order by, projection,
    /// update and insert clauses are refused with a warning.
    /// </summary>
    class DeletePreparedStatementBuilder : BasePreparedStatementBuilder
    {
        internal DeletePreparedStatementBuilder(string tableName) : base(tableName)
        {
            // The table name is put inside square brackets as it is, without escaping.
            queryPrefix = "DELETE FROM [" + tableName + "] ";
        }

        /**
         * This method is used to add values for delete query.
         * Note: OrderBy is not required for delete query, hence will not be added.
         * @param - orderByMap.
         * @return BasePreparedStatementBuilder builder["delete, where the value is added."*/
        public override BasePreparedStatementBuilder AddOrderByMap(List<Dictionary<string, object>> orderByMap)
        {
            LoggerUtility.Instance.LogWarning("orderby condition can't be added for delete builder");
            return this;
        }
        /**
         * This method is used to add values for delete query.
         * Note: ProjectionColumns are not required for delete query, hence will not be added.
         * @param - projectionColumns.
         * @return BasePreparedStatementBuilder builder["delete, where the value is added."*/
        public override BasePreparedStatementBuilder AddProjectionColumns(List<string> projectionColumns)
        {
            LoggerUtility.Instance.LogWarning("projection columns can't be added for delete builder");
            return this;
        }
        /**
         * This method is used to add values for delete query.
         * Note: Update Columns are not required for delete query, hence will not be added.
         * @param - updateColumnsMap.
         * @return BasePreparedStatementBuilder builder["delete, where the value is added."*/
        public override BasePreparedStatementBuilder AddUpdateColumnsMap(List<OrderedDictionary> updateColumnsMap)
        {
            LoggerUtility.Instance.LogWarning("update columns can't be added for delete builder");
            return this;
        }

        /**
         * This method is used to add values for delete query.
         * Note: Insert values are not required for delete query, hence will not be added.
         * @param - insertValuesMap.
         * @return BasePreparedStatementBuilder builder["delete, where the value is added."*/
        public override BasePreparedStatementBuilder AddInsertValuesMap(List<OrderedDictionary> insertValuesMap)
        {
            LoggerUtility.Instance.LogWarning("insert values map can't be added for delete builder");
            return this;
        }

        /**
         * This method is used to add values for Delete query.
         * Note: Like Condition Map
         * @param - likeConditionMap.
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddLikeConditionMap(List<OrderedDictionary> likeConditionMap)
        {
            return base.AddLikeConditionMap(likeConditionMap);
        }
        /**
         * This method is used to add values for Delete query.
         * Note: Where condition can be added as String or as Map
         * @param - whereConditionAsString.
         * @return BasePreparedStatementBuilder builder["units, where the value is added."*/
        public override BasePreparedStatementBuilder AddWhereConditionAsString(string whereConditionAsString)
        {
            return base.AddWhereConditionAsString(whereConditionAsString);
        }

        public override BasePreparedStatementBuilder AddWhereConditionMap(List<OrderedDictionary> whereConditionMap)
        {
            return base.AddWhereConditionMap(whereConditionMap);
        }

        /// <summary>
        /// The where and like maps are validated before the query is built, so bad input fails here
        /// instead of inside SQLite.
        /// </summary>
        public override PreparedStatement Build()
        {
            LoggerUtility.Instance.LogTrace("Building Delete PreparedStatement");
            try
            {
                ValidateListOfMaps(whereConditionMap);
                ValidateListOfMaps(likeConditionMap);
                string query = BuildQuery();
                statement = new CUDPreparedStatement(query, GetPreparedStatementValues());
            }
            catch (DatabaseException e)
            {
                string message = ("Building of query failed: Error : Invalid whereCondition or likeCondition, " + e.ToString());
                LoggerUtility.Instance.LogError(message);
                // Rethrows the DatabaseException from validation after logging it, keeping its
                // code.
                throw e;
            }
            catch (Exception e)
            {
                string message = ("Building of query failed: Error :" + e.ToString());
                LoggerUtility.Instance.LogError(message);
                // Other failures are wrapped as database error 2902 with the original exception
                // kept as the inner exception.
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError,
                        $"An error occurred while building queries: {e.Message}", e);
            }

            return statement;

        }
        private string BuildQuery()
        {
            // With no where or like condition, BuildWhereCondition decides the clause, and a
            // DELETE with no WHERE clause removes every row of the table.
            string query = queryPrefix + BuildWhereCondition(); ;
            return query;
        }
    }
}
