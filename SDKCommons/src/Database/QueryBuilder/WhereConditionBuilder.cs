/*
 * Builds a WHERE clause body by alternating conditions and AND/OR conjunctions, concatenating each
 * piece's SQL text and collecting the typed placeholder values in the same order. A single flag
 * enforces the alternation: a condition must come first and after each conjunction, and a
 * conjunction may only follow a condition. A call made out of turn throws DatabaseException. Calls
 * chain because each one returns the builder.
 */
using System.Collections.Generic;
using System.Text;
using SDKCommons.Database.Constants;
using SDKCommons.Exceptions;
using SDKCommons.Logger;
using WindowsDBHelper.Database;

namespace SDKCommons.Database.QueryBuilder
{
    public class WhereConditionBuilder
    {
        StringBuilder whereConditionStringBuilder = new StringBuilder();

        public string WhereConditionString
        {
            get
            {
                // Rebuilt on each read, so it reflects everything appended so far.
                return whereConditionStringBuilder.ToString();
            }
        }

        /// <summary>
        /// Values accumulate in append order, which matches the order of conditions in
        /// WhereConditionString.
        /// </summary>
        public List<KeyValuePair<SQLDataType, object>> ValuesWithType { get; private set; } = new List<KeyValuePair<SQLDataType, object>>();
        /// <summary>
        /// Starts false, so the first call must be AppendCondition; each successful append flips
        /// it.
        /// </summary>
        private bool isConjunctionExpected;

        public WhereConditionBuilder AppendCondition(ConditionBuilder conditionBuilder)
        {
            string errorMessage = string.Empty;
            // The turn check runs before the null check, so a null builder passed when a
            // conjunction is due gets the conjunction error.
            if (isConjunctionExpected)
            {
                if (whereConditionStringBuilder.Length == 0)
                {
                    errorMessage = "Malformed Condition string : Cannot add conjunction as a condition is expected.";
                }
                else
                {
                    errorMessage = "Malformed Condition string : " + WhereConditionString + " Cannot add conjunction as a condition is expected.";
                }

                LoggerUtility.Instance.LogError(errorMessage);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, errorMessage);
            }
            if (conditionBuilder == null)
            {
                errorMessage = "Non null Condition Builder expected.";
                LoggerUtility.Instance.LogError(errorMessage);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, errorMessage);
            }

            // Text is appended with nothing between pieces; only the conjunction strings, such as
            // "AND ", carry a trailing space.
            whereConditionStringBuilder.Append(conditionBuilder.ConditionString);
            ValuesWithType.AddRange(conditionBuilder.Values);
            isConjunctionExpected = true;
            return this;
        }

        public WhereConditionBuilder AppendConjunction(ConjunctiveOperators conjunctiveOperators)
        {
            string errorMessage = string.Empty;
            if (!isConjunctionExpected)
            {
                if (WhereConditionString.Length == 0)
                {
                    errorMessage = "Malformed Condition string : Expecting AND/OR Conjuction but received a condition.";
                }
                else
                {
                    errorMessage = "Malformed Condition string : " + WhereConditionString + " Expecting AND/OR Conjuction but received a condition.";
                }

                LoggerUtility.Instance.LogError(errorMessage);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, errorMessage);
            }
            // IsDefined rejects casts of undeclared numbers, for example (ConjunctiveOperators)2,
            // because only 0 and 1 are declared.
            if (!System.Enum.IsDefined(typeof(ConjunctiveOperators), conjunctiveOperators))
            {
                errorMessage = "Non null Conjunctive Operator expected.";
                LoggerUtility.Instance.LogError(errorMessage);
                throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, errorMessage);
            }

            // Appends the StringValue text, "AND " or "OR ", rather than the member name.
            whereConditionStringBuilder.Append(StringEnum.GetStringValue(conjunctiveOperators));
            isConjunctionExpected = false;
            return this;
        }
    }
}
