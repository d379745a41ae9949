using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SDKCommons.CommonUtility;
using SDKCommons.Database.Constants;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using WindowsDBHelper.Database;

namespace SDKCommons.Database.QueryBuilder
{
    /// <summary>
    /// Provides a condition given a column name, operator and value, which can be used to form a WHERE condition.
    /// </summary>
    public class ConditionBuilder
    {
        public string ColumnName { get; private set; }

        public string ConditionString { get; private set; }

        public ConditionalOperators Operators { get; private set; }

        /// <summary>
        /// In key-value pair, Key is data type of the value provided and Value is actual value.
        /// </summary>
        public List<KeyValuePair<SQLDataType, object>> Values { get; private set; }

        /// <summary>
        /// A default pair is dropped here, leaving Values empty so that Build rejects the
        /// condition.
        /// </summary>
        public ConditionBuilder(string columnName, ConditionalOperators operators, KeyValuePair<SQLDataType, object> value)
        {
            this.Values = new List<KeyValuePair<SQLDataType, object>>();

            this.ColumnName = columnName;
            this.Operators = operators;
            if (!value.Equals(default(KeyValuePair<SQLDataType, object>)))
            {
                this.Values.Add(value);
            }
        }

        public ConditionBuilder(string columnName, ConditionalOperators operators, List<KeyValuePair<SQLDataType, object>> columnValues)
        {
            this.Values = new List<KeyValuePair<SQLDataType, object>>();

            this.ColumnName = columnName;
            this.Operators = operators;
            if(columnValues != null)
            {
                this.Values.AddRange(columnValues);
            }
        }
        
        /// <summary>
        /// Builds the required condition to be used in a select statement WHERE condition.
        /// Check members on the class for resulting variables that can be used for building a select statement.
        /// </summary>
        /// <returns>ConditionBuilder</returns>
        public ConditionBuilder Build()
        {
            ValidateParameters();

            BuildCondition();

            return this;
        }

        /// <summary>
        /// Validates the parameters passed to the Builder object.
        /// </summary>
        private void ValidateParameters()
        {
            // Operators must be a defined enum member. An out-of-range cast value is reported the
            // same way as a null column.
            if (ColumnName == null || !Enum.IsDefined(typeof(ConditionalOperators), Operators))
            {
                string errorMsg = "ColumnName or Operator cannot be null for a condition.";
                LoggerUtility.Instance.LogError(errorMsg);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
            }

            ValidateValues();
        }

        /// <summary>
        /// Validates the provided list of values and SQL Data Types.
        /// </summary>
        private void ValidateValues()
        {
            string errorMsg = string.Empty;

            // Every operator needs at least one value, because the placeholder count is taken from
            // Values.Count.
            if(Values.Count == 0)
            {
                errorMsg = "Provided values for the condition cannot be null/empty.";
                LoggerUtility.Instance.LogError(errorMsg);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
            }

            foreach (var value in Values)
            {
                if (value.Equals(default(KeyValuePair<SQLDataType, object>)))
                {
                    errorMsg = "Pair sent as a value for a condition cannot be null.";
                    LoggerUtility.Instance.LogError(errorMsg);
                    throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
                }

                // Rejects pair types that are not defined SQLDataType members, such as cast
                // integers outside the enum.
                if (!Enum.IsDefined(typeof(SQLDataType), value.Key))
                {
                    errorMsg = "Datatype sent in the pair of provided values cannot be null.";
                    LoggerUtility.Instance.LogError(errorMsg);
                    throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, errorMsg);
                }
            }
        }
        
        /// <summary>
        /// Builds the required condition string with a placeholder for values required.
        /// </summary>
        private void BuildCondition()
        {
            StringBuilder conditionString = new StringBuilder();
            conditionString.Append(CommonConstants.OPENING_BRACKET).Append(this.ColumnName).Append(CommonConstants.CLOSING_BRACKET)
                .Append(" ")
                .Append(StringEnum.GetStringValue(this.Operators))
                .Append(" ")
                .Append(GetPlaceholderString());

            this.ConditionString = conditionString.ToString();
        }

        /// <summary>
        /// Provides a place holder string that matches the number of values provided.
        /// </summary>
        private string GetPlaceholderString()
        {
            StringBuilder placeholderString = new StringBuilder();
            
            string delimiter = string.Empty;
            // Emits one '?' per value, separated by ", ". For example, 3 values give "?, ?, ? ".
            for (var i = Values.Count; i > 0; i--)
            {
                placeholderString.Append(delimiter);
                delimiter = CommonConstants.COMMA + " ";
                placeholderString.Append(CommonConstants.QUESTION_MARK);
            }
            placeholderString.Append(" ");

            // IN and NOT IN need a parenthesized list, for example "( ?, ? ) ". Other operators
            // get the bare placeholders, so they are expected to carry a single value.
            if(this.Operators == ConditionalOperators.NotIn || this.Operators == ConditionalOperators.In)
            {
                placeholderString.Insert(0, CommonConstants.OPENING_CIRCULAR_PARANTHESIS + " ");
                placeholderString.Append(CommonConstants.CLOSING_CIRCULAR_PARANTHESIS + " ");
            }

            return placeholderString.ToString();
        }
    }
}
