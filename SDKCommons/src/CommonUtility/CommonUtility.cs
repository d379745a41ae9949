/*
 * Converts caller-supplied attribute type codes into SQL column types for the query builders, and
 * wraps that conversion in factory helpers for bulk inserts and primary-key deletes. Both
 * factories cast each object type code to ObjectAttributeDataType and pass it through
 * ConvertObjectAttributeDataTypeToSQLType before constructing the builder. Small helpers check
 * lists and strings for null or empty.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using SDKCommons.Database;
using SDKCommons.Database.Constants;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Logger;
using WindowsDBHelper.Database;

namespace SDKCommons.CommonUtility
{
    public class CommonUtility
    {
        /// <summary>
        /// Returns true for both a null list and a zero-count list, so callers need no separate
        /// null check.
        /// </summary>
        public static bool IsNullOrEmptyList<T>(List<T> list)
        {
            return null == list || 0 == list.Count;
        }

        /// <summary>
        /// Each column's Value must be a boxed ObjectAttributeDataType or its underlying int, since
        /// unboxing any other type throws InvalidCastException; column order is preserved in the
        /// converted list.
        /// </summary>
        public static BulkInsertColumnValuesBuilder GetBulkInsertColumnValuesBuilder(List<KeyValuePair<string, object>> columns, List<List<object>> columnValues)
        {
            var modifiedColumnNameTypeMap = new List<KeyValuePair<string, SQLDataType>>();
            foreach (var pair in columns)
            {
                var dataType = ConvertObjectAttributeDataTypeToSQLType((ObjectAttributeDataType)pair.Value);
                modifiedColumnNameTypeMap.Add(new KeyValuePair<string, SQLDataType>(pair.Key, dataType));
            }
            return new BulkInsertColumnValuesBuilder(modifiedColumnNameTypeMap, columnValues);
        }

        /// <summary>
        /// Get the condition builder of type condition builder for give primaryKe, operator and value
        /// </summary>
        /// <param name="primaryKey">column name</param>
        /// <param name="dataType">Database data type</param>
        /// <param name="primaryKeyValue">Value to match</param>
        public static ConditionBuilder GetConditionBuilderForDelete(string primaryKey, object dataType, object primaryKeyValue)
        {
            // Same cast rule as the bulk insert helper; the operator is always EqualTo, so the
            // condition matches only rows whose primary key equals primaryKeyValue.
            var type = ConvertObjectAttributeDataTypeToSQLType((ObjectAttributeDataType)dataType);
            var dataPair = new KeyValuePair<SQLDataType, object>(type, primaryKeyValue);
            return new ConditionBuilder(primaryKey, ConditionalOperators.EqualTo, dataPair);
        }
        internal static SQLDataType ConvertObjectAttributeDataTypeToSQLType(ObjectAttributeDataType objectAttributeDataType)
        {
            SQLDataType type;
            // Example: Boolean (2) maps to SQLINT, while Binary (6), Null (10) or an undeclared
            // cast such as 42 falls to the default branch and gives SQLDEFAULT.
            switch (objectAttributeDataType)
            {
                // Several attribute types share one SQL type: Real/Numeric to SQLREAL,
                // Integer/Number/Boolean to SQLINT, Text/String/Date to SQLTEXT.
                case ObjectAttributeDataType.Real:
                case ObjectAttributeDataType.Numeric:
                    type = SQLDataType.SQLREAL;
                    break;
                case ObjectAttributeDataType.Integer:
                case ObjectAttributeDataType.Number:
                case ObjectAttributeDataType.Boolean:
                    type = SQLDataType.SQLINT;
                    break;
                case ObjectAttributeDataType.Text:
                case ObjectAttributeDataType.String:
                case ObjectAttributeDataType.Date:
                    type = SQLDataType.SQLTEXT;
                    break;
                case ObjectAttributeDataType.Blob:
                    type = SQLDataType.SQLBLOB;
                    break;
                default:
                    type = SQLDataType.SQLDEFAULT;
                    break;
            }
            return type;
        }


        internal static bool IsValidString(object obj)
        {
            // An exact type check, so only string instances pass; null, empty and whitespace-only
            // strings all return false.
            if (obj == null || obj.GetType() != typeof(string))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace((string)obj))
            {
                return false;
            }

            return true;
        }
    }

}
