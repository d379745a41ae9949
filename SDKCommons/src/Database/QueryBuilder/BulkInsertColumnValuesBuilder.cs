/*
 * Builds the column list and multi-row VALUES clause of a bulk insert, together with the matching
 * flat list of typed parameters. The constructor only stores the column name and type pairs and
 * the rows. Build validates both and then stores the query text, so GetQuery returns null before
 * Build. GetPreparedStatementValues walks the rows in the same order as the placeholders, pairing
 * each value with its column's type, and relies on the row-length check done in Build.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using WindowsDBHelper.Database;

namespace SDKCommons.Database.QueryBuilder
{
    public class BulkInsertColumnValuesBuilder
    {
        /// <summary>
        /// Their order defines both the column list and which type each row position takes.
        /// </summary>
        private List<KeyValuePair<string, SQLDataType>> columns;
        /// <summary>
        /// One inner list per row; each must hold exactly columns.Count entries.
        /// </summary>
        private List<List<object>> values;

        private string query;

        public BulkInsertColumnValuesBuilder(List<KeyValuePair<string, SQLDataType>> columns, List<List<object>> valuesList)
        {
            this.columns = columns;
            this.values = valuesList;
        }

        /// <summary>
        /// Builds required vars for the bulk insert query.
        /// </summary>
        /// <returns>BulkInsertColumnValuesBuilder object.</returns>
        public BulkInsertColumnValuesBuilder Build()
        {
            // Columns are validated first because ValidateValues compares every row's length with
            // columns.Count.
            ValidateColumns();
            ValidateValues();
            BuildQuery();
            return this;
        }

        private void ValidateColumns()
        {
            string errorMsg = string.Empty;
            if (CommonUtility.CommonUtility.IsNullOrEmptyList(columns))
            {
                errorMsg = "Columns cannot be null or empty";
                LoggerUtility.Instance.LogError(errorMsg);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
            }

            foreach (var column in columns)
            {
                // Equality with default compares both fields, so it matches only a pair whose name
                // is null and whose type is the enum's default value.
                if (column.Equals(default(KeyValuePair<string, SQLDataType>)))
                {
                    errorMsg = "Column datatype pair or column name or datatype cannot be null or empty";
                    LoggerUtility.Instance.LogError(errorMsg);
                    throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
                }
            }
        }

        private void ValidateValues()
        {
            string errorMsg = string.Empty;
            if (CommonUtility.CommonUtility.IsNullOrEmptyList(values))
            {
                errorMsg = "List of values cannot be NULL or empty.";
                LoggerUtility.Instance.LogError(errorMsg);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
            }

            foreach(var item in values)
            {
                if (CommonUtility.CommonUtility.IsNullOrEmptyList(item))
                {
                    errorMsg = "List of values cannot be NULL or empty.";
                    LoggerUtility.Instance.LogError(errorMsg);
                    throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
                }

                // With three columns, for example, a row of two values throws; every row is
                // checked, not just the first.
                if (item.Count != columns.Count)
                {
                    errorMsg = "Column names and values should have equal number of elements.";
                    LoggerUtility.Instance.LogError(errorMsg);
                    throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
                }
            }
        }

        private void BuildQuery()
        {
            // Column names come first, then the VALUES part, which holds one placeholder group per
            // row.
            query = BuildColumnNamesSubstring() + BuildValuesSubstring();
        }

        private string BuildColumnNamesSubstring()
        {
            StringBuilder columnNamesString = new StringBuilder("(");
            string delimiter = string.Empty;

            // The delimiter is empty for the first column and COMMA afterwards, so no separator
            // leads or trails.
            foreach(var columnNameAndType in columns)
            {
                columnNamesString.Append(delimiter).
                    Append(CommonConstants.OPENING_BRACKET).
                    Append(columnNameAndType.Key).
                    Append(CommonConstants.CLOSING_BRACKET);

                delimiter = CommonConstants.COMMA;
            }

            columnNamesString.Append(CommonConstants.CLOSING_CIRCULAR_PARANTHESIS).Append(" ");

            return columnNamesString.ToString();
        }

        private string BuildValuesSubstring()
        {
            StringBuilder valuesString = new StringBuilder("VALUES").Append(" ");
            string delimiter = string.Empty;

            // Each row gets its own parenthesized placeholder group sized to that row's count;
            // validation makes every group hold columns.Count markers.
            foreach (var noOfValues in values)
            {
                valuesString.Append(delimiter);
                valuesString.Append(CommonConstants.OPENING_CIRCULAR_PARANTHESIS).
                    Append(QueryBuilderUtility.GetPlaceholderStringForCount(noOfValues.Count)).
                    Append(CommonConstants.CLOSING_CIRCULAR_PARANTHESIS);
                delimiter = CommonConstants.COMMA + " ";
            }
            
            return valuesString.ToString();
        }

        /// <summary>
        /// Returns the bulk insert query string.
        /// </summary>
        /// <returns>Bulk insert query string.</returns>
        public string GetQuery()
        {
            // Null until Build has run.
            return query;
        }

        /// <summary>
        /// Provides with a list of value and value datatype in key value pairs. O(N2)
        /// </summary>
        public List<KeyValuePair<SQLDataType, object>> GetPreparedStatementValues()
        {
            List<KeyValuePair<SQLDataType, object>> preparedStatementValues = new List<KeyValuePair<SQLDataType, object>>();

            // Row-major: row i, position j takes the type of columns[j], so 2 rows of 3 columns
            // yield 6 pairs ordered r0c0, r0c1, r0c2, r1c0 and so on, matching the placeholder
            // order; row lengths are not re-checked here.
            for (var i = 0; i < values.Count; i++)
            {
                var singleInsert = values[i];
                for (var j = 0; j < singleInsert.Count; j++)
                {
                    var keyValurPair = new KeyValuePair<SQLDataType, object>(columns[j].Value, singleInsert[j]);
                    preparedStatementValues.Add(keyValurPair);
                }
            }

            return preparedStatementValues;
        }
    }
}
