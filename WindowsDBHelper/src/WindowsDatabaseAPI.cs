/*
 * Exposes static entry points that route raw SQL and prepared statements to a named database
 * through the SQLite helper. InitializeDb must run first. It sets up the database with an optional
 * encryption key taken from the options and sets a flag that each later call checks through
 * GetDBConnection, which otherwise throws a GenericError SQLiteDBException. Write calls either
 * send the whole list in one helper call with rollback on error, or split it into batches of
 * DEFAULT_BATCHSIZE.
 */
using System;
using System.Collections.Generic;
using WindowsDBHelper.Database;
using WindowsDBHelper.Exceptions;

namespace WindowsDBHelper
{
    public static class WindowsDatabaseAPI
    {
        /// <summary>
        /// Name of the options entry that holds the encryption key, not the key itself.
        /// </summary>
        public static String DEVICE_DB_ENCRYPTION_KEY = "deviceDbEncryptionKey";
        private static bool isDatabaseInitialized = false;
        private static int DEFAULT_BATCHSIZE = 5000;
        
        public static void InitializeDb(string dbpath, Dictionary<string, object> options)
        {
            String key = "";
            // Missing options or a missing entry leave the key empty. A present value is turned
            // into text by string concatenation, so a null value also becomes empty.
            if (options != null && options.ContainsKey(DEVICE_DB_ENCRYPTION_KEY))
                key = options[DEVICE_DB_ENCRYPTION_KEY] + "";
            
            SQLiteWindowsDBHelper.SetupDBWithEncryption(dbpath, key);
            // Set only after setup returns, so a setup that throws leaves the API uninitialized.
            isDatabaseInitialized = true;
        }

        public static void CloseDBConnection()
        {
            if(isDatabaseInitialized)
                SQLiteWindowsDBHelper.CloseConnection();
            else
                throw new SQLiteDBException(DBErrorCode.GenericError, "Database must be initialized first..");
        }

        private static ISQLiteDatabaseHelper GetDBConnection(string dbName){
            if (isDatabaseInitialized)
            {
                return SQLiteWindowsDBHelper.GetDBInstance(dbName, "");
            }
            else 
                throw new SQLiteDBException(DBErrorCode.GenericError, "Database must be initialized first..");
        }

        public static List<Dictionary<string, object>> ExecuteSelectQuery(string dbName, string rawQuery){

            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            var result = db.ExecuteSelectQuery(rawQuery);
            return result;
        }


        public static List<Dictionary<string, object>> ExecuteSelectQueryForPreparedStatement(string dbName, WindowsPreparedStatement preparedStatement)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            results = db.ExecuteSelectQueryForPreparedStatements(preparedStatement.GetQuery(), preparedStatement.GetStringValuesArray());

            return results;
        }
     
        /// <summary>
        /// A single query is wrapped in a one-item list and sent with rollbackOnError true.
        /// </summary>
        public static void ExecuteQuery(string dbName, string rawQuery)
        {
            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            List<string> queries = new List<string>();
            queries.Add(rawQuery);
            
            db.ExecuteQueries(queries, true);
        }

        public static void ExecuteQueries(string dbName, List<string> rawQueries, bool rollbackOnError)
        {
            ExecuteQueries(dbName, rawQueries, rollbackOnError, DEFAULT_BATCHSIZE);
        }

        /// <summary>
        /// The connection is looked up before counting, so an uninitialized API throws even for an
        /// empty list. Example with 12001 queries and batch size 5000: ranges start at 0, 5000 and
        /// 10000 with counts 5000, 5000 and 2001. Each batch is a separate helper call, so an
        /// exception from one stops the loop and later batches are never sent, while earlier calls
        /// have already returned.
        /// </summary>
        private static void ExecuteQueries(string dbName, List<string> rawQueries, bool rollbackOnError, int batchSize)
        {
            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            int totalCount = rawQueries.Count;
            // A batch size below 1 falls back to the default, which keeps the loop step positive.
            batchSize = (batchSize < 1) ? DEFAULT_BATCHSIZE : batchSize;
            for (int start = 0; start < totalCount; start += batchSize)
            {
                int remainingCount = (batchSize > (totalCount - start)) ? (totalCount - start) : batchSize;
                List<string> queriesBatch = rawQueries.GetRange(start, remainingCount);    //index.. start, count
                db.ExecuteQueries(queriesBatch, rollbackOnError);
            }
        }

        public static void ExecuteQueryForPreparedStatements(string dbName, List<WindowsPreparedStatement> preparedStatements, bool rollbackOnError)
        {
            ExecuteQueryForPreparedStatements(dbName, preparedStatements, rollbackOnError, DEFAULT_BATCHSIZE);
        }

        /// <summary>
        /// Batches prepared statements the same way as the raw-query overload, using the same range
        /// arithmetic.
        /// </summary>
        private static void ExecuteQueryForPreparedStatements(string dbName, List<WindowsPreparedStatement> preparedStatements, bool rollbackOnError, int batchSize)
        {
            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            int totalCount = preparedStatements.Count;
            batchSize = (batchSize < 1) ? DEFAULT_BATCHSIZE : batchSize;
            for (int start = 0; start < totalCount; start += batchSize)
            {
                int remainingCount = (batchSize > (totalCount - start)) ? (totalCount - start) : batchSize;
                db.ExecuteQueryForPreparedStatements(preparedStatements.GetRange(start, remainingCount), rollbackOnError);    //index.. start, count
            }
        }

        /// <summary>
        /// Sends the whole list in one helper call with rollbackOnError true, without batching.
        /// </summary>
        public static void ExecuteQueriesAsTransaction(string dbName, List<String> rawQueries)
        {
            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            db.ExecuteQueries(rawQueries, true);
        }

        public static void ExecuteQueryForPreparedStatementsAsTransaction(string dbName, List<WindowsPreparedStatement> preparedStatements)
        {
            ISQLiteDatabaseHelper db = GetDBConnection(dbName);
            db.ExecuteQueryForPreparedStatements(preparedStatements, true);
        }


        



    }
}
