namespace SDKCommons.Database
{
    using SDKCommons.CommonUtility;
    using SDKCommons.Exceptions;
    using System;
    using System.Collections.Generic;
    using WindowsDBHelper.Database;


    /// <summary>
	/// SelectPreparedStatement class will represent a SQL select statement that will be pre-compiled
    /// before running it with the given inputs.
	/// </summary>
	public class SelectPreparedStatement : PreparedStatement
    {
        /// <summary>
		/// DataAccess layer only sends string values to native. Implementation section below will only support these string values.
		/// </summary>
		private string query;
        /// <summary>
        /// Filled from the params argument, so a constructor call with no values leaves an empty
        /// array rather than null.
        /// </summary>
        private string[] values;

        /// <summary>
        ///    Creates a new preparedStatement instance which will hold the query and values.
        /// </summary>
        /// <param name="query">Query String used for insertion as prepared statement</param>
        /// <param name="values">Values to be inserted against the query</param>
        public SelectPreparedStatement(string query, params string[] values)
        {
            this.query = query;
            this.values = values;
        }

        /// <summary>
        ///    <para> Returns the query</para>
        /// </summary>
        /// <returns>returns the query to be executed.</returns>
        public override string GetQuery()
        {
            return query;
        }

        /// <summary>
        ///     <para> Returns the values to be inserted across the query</para>
        /// </summary>
        /// <returns>returns values to be inserted across the query</returns>
        public override string[] GetStringValuesArray()
        {
            return values;
        }

        /// <summary>
        ///Returns the values to be binded to the SQL statement. The implementation in the native layer should 
        ///bind the correct data types, based on the SQLDataType.
        /// </summary>
        /// <returns></returns>
        public override List<KeyValuePair<SQLDataType, object>> GetValues()
        {
            //this method shouldn't be called on this class
            Logger.LoggerUtility.Instance.LogError("getValues shouldn\'t be called on SelectPreparedStatement instance");
            // Select statements keep only string values, so typed access always fails with 2902
            // after logging.
            throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, "An error occurred while building queries" + ": getValues shouldn\'t be called on SelectPreparedStatement instance");
        }

        /// <summary>
        ///Sets the SQL statement of the prepared statement
        /// </summary>
        public override void SetQuery(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Replaces the array reference itself; the next GetStringValuesArray returns this same
        /// array.
        /// </summary>
        public override void SetStringValuesArray(string[] valuesArray)
        {
            values = valuesArray;
        }

        /// <summary>
        ///Sets the values to be binded to the SQL statement. The implementation in the native layer should 
        ///bind the correct data types, based on the SQLDataType.
        /// </summary>
        public override void SetValuesArray(List<KeyValuePair<SQLDataType, object>> valuesArray)
        {
            // this method shouldn't be called on this class
            Logger.LoggerUtility.Instance.LogError("setValuesArray shouldn\'t be called on SelectPreparedStatement instance");
            // Always throws 2902 so typed values can never be set on a select statement.
            throw new DatabaseException(DatabaseErrorCodes.InternalGenericQueryBuilderErrorCode, ErrorDomains.DatabaseError, "An error occurred while building queries" + ": setValuesArray shouldn\'t be called on SelectPreparedStatement instance");
        }
    }
}
