/*
 * Holds a SQL query text and its parameter values, each value paired with an SQLDataType, and
 * returns both through the PreparedStatement overrides. Only the typed-list form of values is
 * supported. Both string-array accessors log an error through LoggerUtility and throw a
 * DatabaseException with the internal query-builder error code, so they never return or store
 * anything. The query and the list can each be replaced after construction with SetQuery and
 * SetValuesArray.
 */
using System;
using System.Collections.Generic;
using WindowsDBHelper.Database;
using SDKCommons.Logger;
using SDKCommons.Exceptions;

namespace SDKCommons.Database
{
    public class CUDPreparedStatement : PreparedStatement
    {
        private String query;
        /// <summary>
        /// The list is kept by reference, not copied, so later changes the caller makes to it show
        /// up in GetValues.
        /// </summary>
        private List<KeyValuePair<SQLDataType, object>> valuesWithType;

        public CUDPreparedStatement(String query, List<KeyValuePair<SQLDataType, object>> valuesWithType)
        {
            this.query = query;
            this.valuesWithType = valuesWithType;
        }

        public override string GetQuery()
        {
            return this.query;
        }

        public override string[] GetStringValuesArray()
        {
            var message = "getStringValuesArray shouldn't be called on CUDPreparedStatement instance";
            LoggerUtility.Instance.LogError(message);
            throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, String.Format("{0}: {1}", "An error occurred while building queries", message));
        }

        public override List<KeyValuePair<SQLDataType, object>> GetValues()
        {
            return this.valuesWithType;
        }

        public override void SetQuery(string query)
        {
            this.query = query;
        }

        public override void SetStringValuesArray(string[] valuesArray)
        {
            var message = "setStringValuesArray shouldn't be called on CUDPreparedStatement instance";
            LoggerUtility.Instance.LogError(message);
            throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, CommonUtility.ErrorDomains.DatabaseError, String.Format("{0}: {1}", "An error occurred while building queries", message));
        }

        public override void SetValuesArray(List<KeyValuePair<SQLDataType, object>> valuesArray)
        {
            valuesWithType = valuesArray;
        }
    }
}
