/*
 * Holds the pieces of a parameterized SQL statement for one table and turns them into a WHERE
 * clause and an ordered list of typed parameter values; concrete builders supply Build to produce
 * the PreparedStatement. Callers chain the virtual Add methods, each of which replaces the stored
 * piece and returns the builder. Condition and value lists are OrderedDictionary maps whose first
 * key names a column and whose "dataType" entry gives its type. BuildWhereCondition and
 * GetPreparedStatementValues pick the condition source in the same priority order, so the
 * positional "?" placeholders line up with the values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using WindowsDBHelper.Database;

namespace SDKCommons.Database.QueryBuilder
{
    public abstract class BasePreparedStatementBuilder
    {
        protected string tableName;
        protected string queryPrefix;

        protected List<string> projectionColumns;
        protected PreparedStatement statement;

        protected List<Dictionary<string, Object>> orderByMap;
        protected List<OrderedDictionary> likeConditionMap;
        protected List<OrderedDictionary> insertValuesMap;
        protected List<OrderedDictionary> updateColumnsMap;
        /// <summary>
        /// In every map list, the first inserted key is the column and its value is the parameter,
        /// and a "dataType" entry holds an ObjectAttributeDataType; key order matters because only
        /// the first key is read as the column.
        /// </summary>
        protected List<OrderedDictionary> whereConditionMap;

        /// <summary>
        /// Set only by SetSkipValidation; nothing in this class clears it.
        /// </summary>
        private bool skipValidation;

        /// <summary>
        /// Raw condition text, used only when no builder or map supplies the condition; it
        /// contributes no parameter values.
        /// </summary>
        private string whereConditionAsString;

        protected int limit;
        protected int offsetForLimit;

        /// <summary>
        /// When set, takes priority over every map and the raw string, both for the WHERE text and
        /// for the parameter values.
        /// </summary>
        protected WhereConditionBuilder whereConditionBuilder;
        /// <summary>
        /// When set, its values replace those of insertValuesMap in GetPreparedStatementValues.
        /// </summary>
        protected BulkInsertColumnValuesBuilder bulkInsertColumnValuesBuilder;

        public abstract PreparedStatement Build();

        internal BasePreparedStatementBuilder(string tableName)
        {
            this.tableName = tableName;
            this.skipValidation = false;
            // These defaults stay until AddLimitCondition replaces both; this class does not apply
            // them itself.
            this.limit = int.MaxValue;
            this.offsetForLimit = 0;
        }

        /// <summary>
        /// Returns column-placeholder pairs joined by the concatenator i.e. '[age] = ? AND [name] = ?'
        /// </summary>
        internal static string GetColumnAndPlaceholderSubstring(List<OrderedDictionary> keyValues, string operatorString, string concatenatorString)
        {
            // The result keeps a trailing space, e.g. "[age] = ? AND [name] = ? "; a null or empty
            // list gives the empty string.
            StringBuilder placeholderString = new StringBuilder("");
            if (keyValues != null && keyValues.Count > 0)
            {
                int i;
                var enumerator = (IEnumerator)null;
                // Every written pair after the first is preceded by the concatenator, so the text
                // never ends with a dangling AND. The last map is handled after the loop.
                for (i = 0; i < keyValues.Count - 1; i++)
                {
                    // Only the first key of each map is written, so other entries such as
                    // "dataType" are ignored, and an empty map adds nothing, not even a
                    // concatenator.
                    enumerator = keyValues[i].Keys.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        if (placeholderString.Length > 0)
                        {
                            placeholderString.Append(concatenatorString).Append(" ");
                        }
                        placeholderString.Append("[" + $"{enumerator.Current}" + "]")
                            .Append(" ")
                            .Append(operatorString)
                            .Append(" ")
                            .Append("?")
                            .Append(" ");
                    }
                }
                // After the loop i equals Count - 1, so for a one-map list the loop body never ran
                // and this block writes the only pair.
                enumerator = keyValues[i].Keys.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    if (placeholderString.Length > 0)
                    {
                        placeholderString.Append(concatenatorString).Append(" ");
                    }
                    placeholderString.Append("[" + $"{enumerator.Current}" + "]")
                        .Append(" ")
                        .Append(operatorString)
                        .Append(" ")
                        .Append("?")
                        .Append(" ");
                }
            }

            return placeholderString.ToString();
        }

        /// <summary>
        /// Returns list of prepared statement values in key-value pair, where key is WindowsDBHelper.Database.SQLDataType.
        /// </summary>
        internal static List<KeyValuePair<SQLDataType, object>> GetValuesListForPreparedStatements(List<OrderedDictionary> keyValues)
        {
            // Reads each non-empty map the same way the placeholder text does, taking the first
            // key's value, so the Nth value matches the Nth "?"; empty maps are skipped in both.
            var typeAndValues = new List<KeyValuePair<SQLDataType, object>>();

            if (keyValues != null && keyValues.Count > 0)
            {
                var enumerator = (IEnumerator)null;

                foreach (var values in keyValues)
                {
                    enumerator = values.Keys.GetEnumerator();
                    if (enumerator.MoveNext())
                    {
                        var value = values[enumerator.Current];
                        // Every non-empty map needs a "dataType" entry; if it is absent, the
                        // indexer returns null and unboxing it to the enum throws
                        // NullReferenceException.
                        var type = CommonUtility.CommonUtility.ConvertObjectAttributeDataTypeToSQLType((Database.Constants.ObjectAttributeDataType)values["dataType"]);
                        
                        var typeAndValuePair = new KeyValuePair<SQLDataType, object>(type, value);
                        typeAndValues.Add(typeAndValuePair);
                    }
                }
            }

            return typeAndValues;
        }
        
        internal static void ValidateListOfMaps(List<OrderedDictionary> mapList)
        {
            if (mapList != null)
            {
                // Since the loop variable is typed as OrderedDictionary, the is-test fails only
                // for null elements; a null list passes without error.
                foreach (OrderedDictionary map in mapList)
                {
                    if (!(map is OrderedDictionary))
                    {
                        string errorMsg = "An element in the List is null or not an instance of OrderedDictionary";
                        LoggerUtility.Instance.LogError(errorMsg);
                        throw new DatabaseException(DatabaseErrorCodes.InternalInvalidInputErrorCode, ErrorDomains.DatabaseError, "Validation failed in prepared statement builder: " + errorMsg);
                    }
                }
            }
        }

        internal static void ValidateInsertOrUpdateColumnsMap(List<OrderedDictionary> mapList)
        {
            if (mapList == null || mapList.Count == 0)
            {
                string errorMsg = "List is null or empty or not an instance of List";
                LoggerUtility.Instance.LogError(errorMsg);
                throw new DatabaseException(DatabaseErrorCodes.InternalInvalidInputErrorCode, ErrorDomains.DatabaseError, "Validation failed in prepared statement builder: " + errorMsg);
            }

            // i counts non-empty maps and at least one is required, so a list of two empty maps
            // throws while a list of one empty and one filled map passes.
            int i = 0;
            foreach (OrderedDictionary map in mapList)
            {
                if (!(map is OrderedDictionary))
                {
                    string errorMsg = "An element in the List is null or not an instance of OrderedDictionary";
                    LoggerUtility.Instance.LogError(errorMsg);
                    throw new DatabaseException(DatabaseErrorCodes.InternalInvalidInputErrorCode, ErrorDomains.DatabaseError, "Validation failed in prepared statement builder: " + errorMsg);
                }

                if (map.Count != 0)
                {
                    i++;
                }
            }

            if (i == 0)
            {
                string errorMsg = "All OrderedDictionaries in the list are empty";
                LoggerUtility.Instance.LogError(errorMsg);
                throw new DatabaseException(DatabaseErrorCodes.InternalInvalidInputErrorCode, ErrorDomains.DatabaseError, "Validation failed in prepared statement builder: " + errorMsg);
            }
        }

        internal static void ValidateProjectionColumns(List<string> projectionColumns)
        {
            if(projectionColumns != null)
            {
                // A null list passes; since elements are already strings, only null entries are
                // rejected.
                foreach(string column in projectionColumns)
                {
                    if (!(column is string))
                    {
                        string errorMsg = "An element in projection columns is null or not an instance of string";
                        LoggerUtility.Instance.LogError(errorMsg);
                        throw new DatabaseException(DatabaseErrorCodes.InternalInvalidInputErrorCode, ErrorDomains.DatabaseError, "Validation failed in prepared statement builder: " + errorMsg);
                    }
                }
            }            
        }

        /// <summary>
        /// Each Add method stores the argument as given, replacing any earlier value rather than
        /// merging, and validates nothing.
        /// </summary>
        public virtual BasePreparedStatementBuilder AddWhereConditionAsString(string whereConditionAsString)
        {
            this.whereConditionAsString = whereConditionAsString;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddWhereConditionMap(List<OrderedDictionary> whereConditionMap)
        {
            this.whereConditionMap = whereConditionMap;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddOrderByMap(List<Dictionary<string, object>> orderByMap)
        {
            this.orderByMap = orderByMap;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddProjectionColumns(List<string> projectionColumns)
        {
            this.projectionColumns = projectionColumns;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddLikeConditionMap(List<OrderedDictionary> likeConditionMap)
        {
            this.likeConditionMap = likeConditionMap;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddUpdateColumnsMap(List<OrderedDictionary> updateColumnsMap)
        {
            this.updateColumnsMap = updateColumnsMap;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddInsertValuesMap(List<OrderedDictionary> insertValuesMap)
        {
            this.insertValuesMap = insertValuesMap;
            return this;
        }

        public string BuildWhereCondition()
        {
            LoggerUtility.Instance.LogTrace("building where condition");
            string condition = string.Empty;

            // Only the first source found is used, in the order builder, equality maps, LIKE maps,
            // raw string; GetPreparedStatementValues follows the same order.
            if (whereConditionBuilder != null)
            {
                condition = "WHERE " + whereConditionBuilder.WhereConditionString;
            }
            else if (this.whereConditionMap != null && this.whereConditionMap.Count > 0)
            {
                // If every map is empty the text is empty and no WHERE is emitted; the LIKE maps
                // and raw string are not tried, because this branch was already taken.
                string placeholderString = GetColumnAndPlaceholderSubstring(whereConditionMap, "=", CommonConstants.AND);
                if (placeholderString.Length > 0)
                {
                    condition = "WHERE " + placeholderString;
                }
            }
            else if (this.likeConditionMap != null && this.likeConditionMap.Count > 0)
            {
                string placeholderString = GetColumnAndPlaceholderSubstring(likeConditionMap, CommonConstants.LIKE, CommonConstants.AND);
                if (placeholderString.Length > 0)
                {
                    condition = "WHERE " + placeholderString;
                }
            }
            else if (whereConditionAsString != null && whereConditionAsString.Length > 0)
            {
                // The raw text is inserted unchanged and adds no parameter values.
                condition = "WHERE " + whereConditionAsString + " ";
            }

            return condition;
        }

        internal List<KeyValuePair<SQLDataType, object>> GetPreparedStatementValues()
        {
            List<KeyValuePair<SQLDataType, object>> typeAndValues = new List<KeyValuePair<SQLDataType, object>>();
            
            // Values are appended in a fixed order, insert or bulk first, then update columns,
            // then the WHERE source, and the built statement's "?" markers are positional, so its
            // placeholders must follow the same order.
            if (bulkInsertColumnValuesBuilder == null)
            {
                typeAndValues.AddRange(GetValuesListForPreparedStatements(insertValuesMap));
            }
            else
            {
                typeAndValues.AddRange(bulkInsertColumnValuesBuilder.GetPreparedStatementValues());
            }

            // A null or empty update list adds nothing, since the helper returns an empty list for
            // it.
            typeAndValues.AddRange(GetValuesListForPreparedStatements(updateColumnsMap));

            // Same priority as BuildWhereCondition, so values come from the source whose
            // placeholders were written; the raw-string case has no branch here because it has no
            // placeholders.
            if (whereConditionBuilder != null)
            {
                typeAndValues.AddRange(whereConditionBuilder.ValuesWithType);
            }
            else if (whereConditionMap != null && whereConditionMap.Count > 0)
            {
                typeAndValues.AddRange(GetValuesListForPreparedStatements(whereConditionMap));
            }
            else if (likeConditionMap != null && likeConditionMap.Count > 0)
            {
                typeAndValues.AddRange(GetValuesListForPreparedStatements(likeConditionMap));
            }

            return typeAndValues;
        }

        public void SetSkipValidation()
        {
            // One-way switch; internal callers read it through SkipValidation.
            skipValidation = true;
        }

        internal bool SkipValidation()
        {
            return skipValidation;
        }

        /// <summary>
        /// Helps to construct various type of select queries which consist of multiple conditions/operators 
        /// like 'IN', 'NOT IN', 'LIKE', etc...
        /// </summary>
        public virtual BasePreparedStatementBuilder AddWhereConditionBuilder(WhereConditionBuilder whereConditionBuilder)
        {
            this.whereConditionBuilder = whereConditionBuilder;
            return this;
        }

        public virtual BasePreparedStatementBuilder AddLimitCondition(int limit, int offsetForLimit)
        {
            // Stored without range checks, so negative or zero values pass through unchanged.
            this.limit = limit;
            this.offsetForLimit = offsetForLimit;

            return this; 
        }

        /// <summary>
        /// Helps to construct a bulk insert statement.
        /// </summary>
        public virtual BasePreparedStatementBuilder AddBulkInsertColumnValues(BulkInsertColumnValuesBuilder bulkInsertColumnValues)
        {
            // A non-null builder makes GetPreparedStatementValues ignore insertValuesMap entirely.
            this.bulkInsertColumnValuesBuilder = bulkInsertColumnValues;
            return this;
        }
    }
}
