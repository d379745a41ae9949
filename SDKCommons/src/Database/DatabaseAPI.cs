namespace SDKCommons.Database
{
    using SDKCommons.Logger;
    using SDKCommons.Database;
    using SDKCommons.Exceptions;
    using System;
    using System.Collections.Generic;
    using WindowsDBHelper.Database;
    using WindowsDBHelper.Exceptions;

    /// <summary>
	///     <para> Encapsulates all the Database API operations </para>
	/// </summary>
	public class DatabaseAPI
    {
        /// <summary>
        /// Used whenever a caller passes no batch size or one below 1, so a batch never has zero
        /// items and the batch loops always advance.
        /// </summary>
        private static readonly int DefaultBatchSize = 5000;

        /// <summary>
        /// One instance per database name; every read and write of this pool in InitializeDatabase
        /// happens under databaseLock, so concurrent callers for the same name share one instance.
        /// </summary>
        private static Dictionary<string, DatabaseAPI> databaseAPIPool = new Dictionary<string, DatabaseAPI>();
        private static object databaseLock = new object();
        private ISQLiteDatabaseHelper databaseConnection;

        /// <summary>
        ///    Initializes the DatabaseAPI instance with the given options.
        /// </summary>
        /// <param name="databaseName">Database file name</param>
        /// <param name="options">Options to be provided for initialisation</param>
        public static DatabaseAPI InitializeDatabase(string databaseName, Dictionary<string, object> options)
        {
            DatabaseAPI databaseAPI;
            lock (databaseLock)
            {
                // A repeated call with the same name returns the existing instance and ignores the
                // new options, so a different encryption key passed later has no effect.
                if (!databaseAPIPool.TryGetValue(databaseName, out databaseAPI))
                {
                    // If the constructor throws, nothing is added to the pool, so the next call
                    // for that name retries the connection.
                    databaseAPI = new DatabaseAPI(databaseName, options);
                    databaseAPIPool.Add(databaseName, databaseAPI);
                }
                else
                {
                    LoggerUtility.Instance.LogWarning("Database API pool already contains database api instance with databasename " + databaseName);
                }
            }

            return databaseAPI;
        }

        /// <summary>
		///    Initializes a new instance of the <see cref="DatabaseAPI"/> class.
		/// </summary>
		/// <param name="databaseName">Name of a database to establish connection with</param>
		/// <param name="options">Options to be provided for initialisation</param>
		private DatabaseAPI(string databaseName, Dictionary<string, object> options)
        {
            try
            {
                // Starts as an empty string so that a missing or rejected key still reaches
                // GetDBInstance as a string rather than null.
                object dbEncryptionKey = string.Empty;
                // A null or empty key makes this return false and leaves the empty default; a
                // non-string key throws 2475 from here, which the DatabaseException handler below
                // rethrows.
                if (DatabaseUtility.AreConnectionOptionsValid(options))
                {
                    // Only reached when the key exists and is a non-empty string, so the cast
                    // below succeeds.
                    options.TryGetValue("deviceDbEncryptionKey", out dbEncryptionKey);
                }
                else
                {
                    LoggerUtility.Instance.LogInfo("Database connection options are not valid");
                }

                databaseConnection = SQLiteWindowsDBHelper.GetDBInstance(databaseName, (string)dbEncryptionKey);
            }
            catch (DatabaseException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to initialize database " + dbException.Message);
                // Coded errors from the options check pass through with their own code instead of
                // being rewrapped as 2000.
                throw dbException;
            }
            catch (SQLiteDBException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to initialize database " + dbException.Message);
                throw new DatabaseException(DatabaseErrorCodes.GenericError, CommonUtility.ErrorDomains.DatabaseError, dbException.Message, dbException);
            }
            catch (Exception exception)
            {
                LoggerUtility.Instance.LogError("Failed to initialize database " + exception.Message);
                // Any other failure is reported as 2000 without the inner exception; only its
                // message reaches the log.
                throw new DatabaseException(DatabaseErrorCodes.GenericError, CommonUtility.ErrorDomains.DatabaseError, "An error occurred in the database layer");
            }
        }

        /// <summary>
        /// Reads and changes the pool without taking databaseLock, so calls here must not overlap
        /// with InitializeDatabase.
        /// </summary>
        private static void CloseConnection(string databaseName)
        {
            DatabaseAPI databaseAPI;
            if (databaseAPIPool.Count > 0 && databaseAPIPool.TryGetValue(databaseName, out databaseAPI))
            {
                SQLiteWindowsDBHelper.CloseConnection();
                // The instance is cleared and removed, so a later InitializeDatabase with the same
                // name builds a new connection.
                databaseAPI.databaseConnection = null;
                databaseAPIPool.Remove(databaseName);
            }
        }

        /// <summary>
        ///     <para> Executes the given SQL select query </para>
        /// </summary>
        /// <param name="rawQuery"></param>
        /// <returns>The String data in tabular/list form</returns>
        public List<Dictionary<string, object>> ExecuteSelectQuery(string rawQuery)
        {
            // Whitespace-only text counts as empty and fails with 2000 before reaching the
            // connection.
            if (string.IsNullOrWhiteSpace(rawQuery))
            {
                LoggerUtility.Instance.LogError("Raw query sent is either null or empty");
                throw new DatabaseException(DatabaseErrorCodes.GenericError, CommonUtility.ErrorDomains.DatabaseError, "Raw query sent is either null or empty");
            }

            try
            {
                // Only SQLiteDBException is mapped to 2001; any other exception reaches the caller
                // unchanged.
                return this.databaseConnection.ExecuteSelectQuery(rawQuery);
            }
            catch (SQLiteDBException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to execute select query " + dbException.Message);
                throw new DatabaseException(DatabaseErrorCodes.SelectQueryFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing select query" + ": " + dbException.Message, dbException);
            }
        }

        /// <summary>
        ///<para> Executes a select query</para>
        /// </summary>
        /// <param name="preparedStatement"></param>
        /// <returns>The String data in tabular/list form</returns>
        public List<Dictionary<string, object>> ExecuteSelectPreparedStatement(PreparedStatement preparedStatement)
        {
            try
            {
                // Binds only the string values array; typed values from GetValues are not used on
                // this path.
                return this.databaseConnection.ExecuteSelectQueryForPreparedStatements(preparedStatement.GetQuery(), preparedStatement.GetStringValuesArray());
            }
            catch (SQLiteDBException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to execute select prepared statement query " + dbException.Message);
                throw new DatabaseException(DatabaseErrorCodes.SelectQueryFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing select query" + ": " + dbException.Message, dbException);
            }
        }

        /// <summary>
        ///     <para> Executes a SQL statement with no rollback on error enabled
        ///            This method rollback on error is automatically set to false.
        ///     </para>
        /// </summary>
        /// <param name="rawQuery">raw sql insert/update/delete query</param>
        public void ExecuteQuery(string rawQuery)
        {
            if (string.IsNullOrWhiteSpace(rawQuery))
            {
                LoggerUtility.Instance.LogError("Raw query sent is either null or empty");
                throw new DatabaseException(DatabaseErrorCodes.GenericError, CommonUtility.ErrorDomains.DatabaseError, "Raw query sent is either null or empty");
            }

            try
            {
                // Wrapped in a one-item list because the helper takes only lists; rollback is off,
                // matching error code 2002.
                List<string> rawQueries = new List<string>();
                rawQueries.Add(rawQuery);
                this.databaseConnection.ExecuteQueries(rawQueries, false);
            }
            catch (SQLiteDBException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to execute raw query " + dbException.Message);
                throw new DatabaseException(DatabaseErrorCodes.TransactionWithNoRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with no rollback on error enabled" + ": " + dbException.Message, dbException);
            }
        }

        /// <summary>
        ///     <para> Executes batch of raw SQL queries with no rollback on error enabled
        ///            This method rollback on error is automatically set to false.
        ///     </para>
        /// </summary>
        /// <param name="rawQueries">batch of raw sql insert/update/delete query</param>
        public void ExecuteQueries(List<string> rawQueries)
        {
            ExecuteQueries(rawQueries, false, DefaultBatchSize);
        }

        /// <summary>
        ///     <para> Executes batch of raw SQL queries with rollback on error enabled</para>
        /// </summary>
        /// <param name="rawQueries">batch of raw sql insert/update/delete query</param>
        public void ExecuteQueriesAsTransaction(List<string> rawQueries)
        {
            // An empty or null list fails with 2000 here, while the batched overload simply does
            // nothing for an empty list.
            if (rawQueries != null && rawQueries.Count > 0)
            {
                try
                {
                    // The whole list goes in one call with rollback on, so it is not split into
                    // batches of DefaultBatchSize.
                    this.databaseConnection.ExecuteQueries(rawQueries, true);
                }
                catch (SQLiteDBException dbException)
                {
                    LoggerUtility.Instance.LogError("Failed to execute query " + dbException.Message);
                    throw new DatabaseException(DatabaseErrorCodes.TransactionWithRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with rollback on error enabled" + ": " + dbException.Message, dbException);
                }
            }
            else
            {
                LoggerUtility.Instance.LogError("Raw query sent is either null or empty");
                throw new DatabaseException(DatabaseErrorCodes.GenericError, CommonUtility.ErrorDomains.DatabaseError, "Raw query sent is either null or empty");
            }
        }

        /// <summary>
        ///     <para> Executes batch of raw SQL queries.
        ///            Batch size number of queries are processed in a single pass to
        ///            avoid out of memory exception if there are large number of queries
        ///     </para>
        /// </summary>
        /// <param name="rawQueries">batch of raw sql insert/update/delete query</param>
        /// <param name="rollbackOnError">denotes if transaction should be rolled back if one of the statements result in an error</param>
        /// <param name="batchSize">number of queries that must be sent in a signle pass to the database</param>
        public void ExecuteQueries(List<string> rawQueries, bool rollbackOnError, int batchSize)
        {
            // A null list throws NullReferenceException here, before any batch runs; an empty list
            // runs no batch.
            int totalQueries = rawQueries.Count;

            // Zero or negative sizes fall back to DefaultBatchSize, so the loop step is always at
            // least 1.
            batchSize = batchSize < 1 ? DefaultBatchSize : batchSize;
            // Each batch is a separate call, so with rollback on only the failing batch can be
            // undone; earlier batches have already run.
            for (int startIndex = 0; startIndex < totalQueries; startIndex += batchSize)
            {
                try
                {
                    // This is a count, not an index: the size of the last, shorter batch. With
                    // 12000 queries and size 5000 the counts are 5000, 5000 and 2000.
                    int endIndex = batchSize > (totalQueries - startIndex) ? (totalQueries - startIndex) : batchSize;
                    List<string> batchQueries = rawQueries.GetRange(startIndex, endIndex);

                    this.databaseConnection.ExecuteQueries(batchQueries, rollbackOnError);
                }
                catch (SQLiteDBException dbException)
                {
                    LoggerUtility.Instance.LogError("Failed to execute queries " + dbException.Message);
                    // Rollback on maps to 2003 and rollback off to 2002, the same codes the
                    // single-call methods use.
                    if (rollbackOnError)
                    {
                        throw new DatabaseException(DatabaseErrorCodes.TransactionWithRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with rollback on error enabled" + ": " + dbException.Message, dbException);
                    }
                    else
                    {
                        throw new DatabaseException(DatabaseErrorCodes.TransactionWithNoRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with no rollback on error enabled" + ": " + dbException.Message, dbException);
                    }
                }
                catch (Exception ex)
                {
                    // Batch number and total are 1-based. With 12000 queries and size 5000, a
                    // failure at startIndex 10000 logs "3 of 3".
                    string logMessage = string.Format("{0} of {1} batch encountered an error {2} ", (startIndex / batchSize) + 1, ((totalQueries - 1) / batchSize) + 1, ex.ToString());
                    LoggerUtility.Instance.LogDebug(logMessage);
                    // Rethrowing the caught variable resets its stack trace.
                    throw ex;
                }
            }
        }

        /// <summary>
        ///    Executes a single prepared statement
        /// </summary>
        /// <param name="preparedStatement"></param>
        public void ExecutePreparedStatement(PreparedStatement preparedStatement)
        {
            try
            {
                List<WindowsPreparedStatement> preparedStatements = new List<WindowsPreparedStatement>();
                // Works because PreparedStatement derives from WindowsPreparedStatement. Rollback
                // is always on, so failures report 2003.
                preparedStatements.Add(preparedStatement); 
                this.databaseConnection.ExecuteQueryForPreparedStatements(preparedStatements, true);
            }
            catch (SQLiteDBException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to execute prepared statement query " + dbException.Message);
                throw new DatabaseException(DatabaseErrorCodes.TransactionWithRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with rollback on error enabled" + ": " + dbException.Message, dbException);
            }
        }

        /// <summary>
        ///     <para> Executes batch of queries with no rollback on error enabled
        ///            This method rollback on error is automatically set to false.</para>
        /// </summary>
        /// <param name="preparedStatements"></param>
        public void ExecutePreparedStatements(List<PreparedStatement> preparedStatements)
        {
            ExecutePreparedStatements(preparedStatements, false, DefaultBatchSize);
        }

        /// <summary>
        ///     <para> Executes batch of queries with rollback on error enabled</para>
        /// </summary>
        /// <param name="preparedStatements">Contains the set of queries with its values.</param>
        /// <exception cref="DatabaseException">Thrown when error occurs while executing the given queries.</exception>
        public void ExecutePreparedStatementsAsTransaction(List<PreparedStatement> preparedStatements)
        {
            try
            {
                List<WindowsPreparedStatement> windowsPreparedStatements = new List<WindowsPreparedStatement>();
                // A null list throws ArgumentNullException here, which is not caught and so is not
                // wrapped in a DatabaseException.
                windowsPreparedStatements.AddRange(preparedStatements);
                this.databaseConnection.ExecuteQueryForPreparedStatements(windowsPreparedStatements, true);
            }
            catch (SQLiteDBException dbException)
            {
                LoggerUtility.Instance.LogError("Failed to execute prepared statement query " + dbException.Message);
                throw new DatabaseException(DatabaseErrorCodes.TransactionWithRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with rollback on error enabled" + ": " + dbException.Message, dbException);
            }
        }

        /// <summary>
        ///     <para> Executes batch of queries.
        ///            Batch size number of queries are processed in a single pass to
        ///            avoid out of memory exception if there are large number of queries
        ///     </para>
        /// </summary>
        /// <param name="preparedStatements">Contains the set of queries with its values.</param>
        /// <param name="rollbackOnError">denotes if transaction should be rolled back if one of the statements result in an error</param>
        /// <param name="batchSize">number of statements that must be sent in a single pass to the database</param>
        /// <exception cref="DatabaseException">Thrown when error occurs while executing the given queries.</exception>
        public void ExecutePreparedStatements(List<PreparedStatement> preparedStatements, bool rollbackOnError, int batchSize)
        {
            // Copied into the base type once, because the helper takes WindowsPreparedStatement
            // lists and GetRange slices this copy per batch.
            List<WindowsPreparedStatement> windowsPreparedStatements = new List<WindowsPreparedStatement>();
            windowsPreparedStatements.AddRange(preparedStatements);
            int totalStatements = preparedStatements.Count;

            batchSize = batchSize < 1 ? DefaultBatchSize : batchSize;
            for (int startIndex = 0; startIndex < totalStatements; startIndex += batchSize)
            {
                try
                {
                    // The length of this batch, capped by what remains. With 7 statements and size
                    // 3 the counts are 3, 3 and 1.
                    int endIndex = batchSize > (totalStatements - startIndex) ? (totalStatements - startIndex) : batchSize;
                    this.databaseConnection.ExecuteQueryForPreparedStatements(windowsPreparedStatements.GetRange(startIndex, endIndex), rollbackOnError);
                }
                catch (SQLiteDBException dbException)
                {
                    LoggerUtility.Instance.LogError("Failed to execute prepared statement queries " + dbException.Message);
                    // Rollback on maps to 2003 and rollback off to 2002, the same codes the
                    // single-call methods use.
                    if (rollbackOnError)
                    {
                        throw new DatabaseException(DatabaseErrorCodes.TransactionWithRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with rollback on error enabled" + ": " + dbException.Message, dbException);
                    }
                    else
                    {
                        throw new DatabaseException(DatabaseErrorCodes.TransactionWithNoRollbackOnErrorFailed, CommonUtility.ErrorDomains.DatabaseError, "An error occurred while executing a SQL transaction with no rollback on error enabled" + ": " + dbException.Message, dbException);
                    }
                }
                catch (Exception ex)
                {
                    // Batch number and total are 1-based. With 7 statements and size 3, a failure
                    // at startIndex 6 logs "3 of 3".
                    string logMessage = string.Format("{0} of {1} batch encountered an error {2} ", (startIndex / batchSize) + 1, ((totalStatements - 1) / batchSize) + 1, ex.ToString());
                    LoggerUtility.Instance.LogDebug(logMessage);
                    throw ex;
                }
            }
        }
    }
}
