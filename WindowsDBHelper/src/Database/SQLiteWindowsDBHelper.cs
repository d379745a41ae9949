/*
 * Keeps one process-wide SQLite connection behind a single helper instance and runs batched
 * writes, parameterized selects and a table-existence check on it. GetDBInstance reads the
 * key=value config file on its first call, switches the crash logger from the enableCrashLog
 * entry, then calls CreateDBConnection. CreateDBConnection reuses the current instance unless none
 * exists or the path differs; in that case it closes the old connection and builds a new one. The
 * connection and instance live in static fields, so every instance method works on whichever
 * connection is current, and each operation holds that connection's lock while it runs. Failures
 * are rethrown as SQLiteDBException with a code naming the operation that failed.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using WindowsDBHelper.Exceptions;
using WindowsDBHelper.SQLite;
using SQLiteConnectionWithLock = WindowsDBHelper.SQLite.SQLiteConnectionWithLock;

namespace WindowsDBHelper.Database
{
    public class SQLiteWindowsDBHelper : ISQLiteDatabaseHelper
    {

        /// <summary>
        /// The cached helper that CreateDBConnection returns. CloseConnection clears it, so the
        /// next request builds a new one.
        /// </summary>
        private static SQLiteWindowsDBHelper dbInstance = null;
        /// <summary>
        /// Path of the open database, compared with the requested path to decide whether to reopen.
        /// </summary>
        private static string databasePath = "";
        /// <summary>
        /// Settings filled by ReadConfig, keyed by the trimmed text before '='. Nothing in this
        /// class removes entries.
        /// </summary>
        public static Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
        public static string configFileName = "appconfiguration.txt";
        /// <summary>
        /// Set after the first GetDBInstance call, even when the config file could not be read, so
        /// GetDBInstance does not read the file again.
        /// </summary>
        private static bool readConfigFlag = false;
        private static SQLiteOpenFlags openFlags;
        /// <summary>
        /// The shared connection used by every instance method. Closing it affects every reference
        /// to the helper.
        /// </summary>
        private static SQLiteConnectionWithLock sqliteDatabase;

        /// <summary>
        /// Opens the database, creating it if absent. When a password is given, it keys the
        /// database and proves the key with a read. The static connection field must be assigned
        /// before that read, because ExecuteSelectQuery reaches the database only through that
        /// field.
        /// </summary>
        private SQLiteWindowsDBHelper(string databasePath, string password)
        {
            SQLiteWindowsDBHelper.databasePath = databasePath;

            openFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create;
#pragma warning disable IDE0059 // Unnecessary assignment of a value
            bool dbExists = File.Exists(databasePath);
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            SQLiteConnectionString sqLiteConnectionString = new SQLiteConnectionString(databasePath, false);
            sqliteDatabase = new SQLiteConnectionWithLock(sqLiteConnectionString, openFlags);
            if (sqliteDatabase != null && !string.IsNullOrEmpty(password))
            {
                sqliteDatabase.Trace = true;
                try
                {
                    using (sqliteDatabase.Lock())
                    {
                        sqliteDatabase.Key(password);
                        // Just execute a dummy select query so that the query executed on the first
                        // real query will not fail due to the database provided password does not match
                        // the actual database key
                        ExecuteSelectQuery("SELECT count(*) FROM sqlite_master");
                    }
                }
                catch (Exception e)
                {
                    // Any failure while keying or during the check read, including an already
                    // wrapped select failure, is reported as an encryption failure. The static
                    // connection stays assigned, and dbInstance stays null, so the next
                    // CreateDBConnection call closes the connection before trying again.
                    throw SQLiteDBException.New(DBErrorCode.SqlcipherFailedToEncryptDatabase, SyncErrorMessages.DB_SQLCIPHER_FAILED_TO_ENCRYPT_DATABASE, e);
                }
            }
        }

        /// <summary>
        /// Same as GetDBInstance with a required password. If an instance is already open for this
        /// path, that instance is returned and the password is not applied again.
        /// </summary>
        public static ISQLiteDatabaseHelper SetupDBWithEncryption(string dbpath, string password)
        {
            return GetDBInstance(dbpath, password);
        }

        public static ISQLiteDatabaseHelper GetDBInstance(string databasePath, string password = "")
        {
            if (!readConfigFlag)
            {
                ReadConfig();
                readConfigFlag = true;
                if (keyValuePairs.ContainsKey("enableCrashLog"))
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case. Any other
                    // value throws FormatException out of GetDBInstance, and because the flag is
                    // already set, this block is skipped on later calls.
                    if (Convert.ToBoolean(keyValuePairs["enableCrashLog"]))
                        Util.EnableCrashLogger();
                    else Util.DisableCrashLogger();
                }
            }

            return CreateDBConnection(databasePath, password);
        }

        public static void ReadConfig()
        {
            // The file is looked up in the process's current working directory.
            string curDir = Directory.GetCurrentDirectory();
            string PathToFile = Path.Combine(curDir, configFileName);

            try
            {
                // A repeated key makes Dictionary.Add throw. The catch below then ends reading at
                // that line and keeps the entries added before it.
                using (StreamReader reader = new StreamReader(PathToFile))
                {
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        // Example: "enableCrashLog = true" splits into two parts and is stored as
                        // enableCrashLog → true. "a=b=c" gives three parts and a line without '='
                        // gives one, and both are skipped, so a value cannot contain '='.
                        string[] values = line.Split('=');
                        if (values.Length < 2)
                        {
                            continue; //ignoring improper configuration
                        }
                        else if (values.Length == 2)
                            keyValuePairs.Add(values[0].Trim(), values[1].Trim());
                        else if (values.Length > 2)
                        {
                            continue; //ignoring improper configuration
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A missing or unreadable file keeps whatever entries were already read and is
                // otherwise ignored.
                readConfigFlag = true;
            }
        }

        private static ISQLiteDatabaseHelper CreateDBConnection(string _databasePath, string password)
        {
            // A null or empty path is rejected before any existing connection is touched.
            if (string.IsNullOrEmpty(_databasePath))
                throw new SQLiteDBException(DBErrorCode.GenericError, "databasePath must be specified ");

            // Reuse depends only on the path; the password is not compared. A call with the same
            // path and a different password therefore gets the existing connection.
            if (dbInstance == null || databasePath != _databasePath)
            {

                try
                {
                    // Closing first leaves at most one connection open. If the constructor then
                    // throws, dbInstance stays null.
                    CloseConnection();
                    dbInstance = new SQLiteWindowsDBHelper(_databasePath, password);
                }
                catch (SQLiteDBException)
                {
                    // Exceptions already of the helper's own type pass through unchanged; anything
                    // else is wrapped as GenericError.
                    throw;
                }
                catch (Exception ex)
                {
                    throw SQLiteDBException.New(DBErrorCode.GenericError, "Error in initializing SQLiteWindowsDBHelper..", ex);
                }
            }
            return dbInstance;
        }


        /// <summary>
        /// Closes and forgets the shared connection and the cached instance, holding the
        /// connection's lock during the close. When no connection is open, it only clears the
        /// instance.
        /// </summary>
        public static void CloseConnection()
        {
            try
            {
                if (sqliteDatabase != null)
                {
                    using (sqliteDatabase.Lock())
                    {
                        sqliteDatabase.Close();
                        sqliteDatabase = null;
                    }
                }
            }
            catch (Exception e)
            {
                throw SQLiteDBException.New(DBErrorCode.GenericError, SyncErrorMessages.DB_GENERIC_ERROR, e);
            }
            finally
            {
                // The connection field is cleared even when Close throws. dbInstance is cleared
                // only on success, because the throw leaves the method before the last line.
                sqliteDatabase = null;
            }
            dbInstance = null;
        }

        /**
         * Execute one or more SQL queries in a single transaction
         */
        public void ExecuteQueries(List<string> queries, bool rollbackOnError)
        {
            // Passes the whole list to the connection's own ExecuteQueries with the caller's
            // rollback choice. Any failure becomes a transaction error whose code and message
            // match that choice.
            try
            {
                using (sqliteDatabase.Lock())
                {
                    if (sqliteDatabase != null)
                        sqliteDatabase.ExecuteQueries(queries, rollbackOnError);
                }
            }
            catch (Exception e)
            {
                string message = rollbackOnError ? SyncErrorMessages.DB_TRANSACTION_WITH_ROLLBACK_ON_ERROR_FAILED :
                        SyncErrorMessages.DB_TRANSACTION_WITH_NO_ROLLBACK_ON_ERROR_FAILED;
                throw SQLiteDBException.New(rollbackOnError ? DBErrorCode.TransactionWithRollbackOnErrorFailed :
                        DBErrorCode.TransactionWithNoRollbackOnErrorFailed, message, e);
            }
        }

        /// <summary>
        /// Turns each non-null statement into a command with its values bound in list order, then
        /// runs all the commands through ExecuteCommands as one batch. A null list does nothing,
        /// and null entries are skipped.
        /// </summary>
        public void ExecuteQueryForPreparedStatements(List<WindowsPreparedStatement> statements, bool rollbackOnError)
        {
            try
            {
                if (statements != null)
                {
                    using (sqliteDatabase.Lock())
                    {
                        List<SQLiteCommand> preparedStatements = new List<SQLiteCommand>();
                        for (int i = 0; i < statements.Count; i++)
                        {
                            WindowsPreparedStatement sqlStatement = statements[i];
                            if (sqlStatement != null)
                            {
                                string sql = sqlStatement.GetQuery();
                                // Only each pair's Value is bound. The SQLDataType key is not used
                                // here.
                                List<KeyValuePair<SQLDataType, object>> selectionArgs = sqlStatement.GetValues();
                                SQLiteCommand sqLiteCommand = new SQLiteCommand(sqliteDatabase)
                                {
                                    CommandText = sql
                                };
                                if (selectionArgs != null)
                                {
                                    for (int j = 0; j < selectionArgs.Count; j++)
                                    {
                                        sqLiteCommand.Bind(selectionArgs[j].Value);
                                    }
                                }
                                preparedStatements.Add(sqLiteCommand);
                            }
                        }
                        if (sqliteDatabase != null)
                        {
                            sqliteDatabase.ExecuteCommands(preparedStatements, rollbackOnError);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = rollbackOnError ? SyncErrorMessages.DB_TRANSACTION_WITH_ROLLBACK_ON_ERROR_FAILED :
                    SyncErrorMessages.DB_TRANSACTION_WITH_NO_ROLLBACK_ON_ERROR_FAILED;
                throw SQLiteDBException.New(rollbackOnError ? DBErrorCode.TransactionWithRollbackOnErrorFailed :
                        DBErrorCode.TransactionWithNoRollbackOnErrorFailed, message, e);
            }
        }

        /// <summary>
        /// Runs SQL without parameters; rows come back in the shape built by ExecuteRawQuery.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteSelectQuery(string sql)
        {
            return ExecuteRawQuery(sql, null);
        }

        /// <summary>
        /// Binds selectionArgs to the ? placeholders by position, with the first element going to
        /// the first placeholder.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteSelectQueryForPreparedStatements(string sql, string[] selectionArgs)
        {
            return ExecuteRawQuery(sql, selectionArgs);
        }

        /// <summary>
        /// Prepares, binds, steps and finalizes the statement under the connection lock, turning
        /// each row into a dictionary from column name to value. Returns an empty list when no
        /// connection is open. Any error, including an unsupported parameter type, is rethrown as
        /// SelectQueryFailed.
        /// </summary>
        private static List<Dictionary<string, object>> ExecuteRawQuery(string sql, string[] selectionArgs = null)
        {
            List<Dictionary<string, object>> mapList = new List<Dictionary<string, object>>();
            try
            {
                if (sqliteDatabase != null)
                {
                    using (sqliteDatabase.Lock())
                    {
                        var stmt = SQLite3.Prepare2(sqliteDatabase.Handle, sql);
                        try
                        {
                            BindParameters(stmt, selectionArgs);
                            Util.Trace("ExecuteRawQuery SQLiteWindowsDBHelper.cs: " + sql);
                            int columnCount = SQLite3.ColumnCount(stmt);
                            List<string> columnNames = new List<string>();

                            // Column names are read once, before stepping, and reused for every
                            // row.
                            for (int i = 0; i < columnCount; i++)
                                columnNames.Add(SQLite3.ColumnName16(stmt, i));

                            while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                            {
                                var map = new Dictionary<string, object>();
                                for (int i = 0; i < columnCount; i++)
                                {
                                    object value = null;
                                    // Integer columns come back as long, Float as double and Text
                                    // as string, while Blob and Null columns stay null. Example: a
                                    // row (7, 'abc') from SELECT id, name gives {id: 7L, name:
                                    // "abc"}.
                                    var colType = SQLite3.ColumnType(stmt, i);
                                    switch (colType)
                                    {
                                        case SQLite3.ColType.Integer:
                                            value = SQLite3.ColumnInt64(stmt, i);
                                            break;
                                        case SQLite3.ColType.Float:
                                            value = SQLite3.ColumnDouble(stmt, i);
                                            break;
                                        case SQLite3.ColType.Text:
                                            value = SQLite3.ColumnString(stmt, i);
                                            break;
                                    }

                                    // If two columns share a name, the later column overwrites the
                                    // earlier one in the row's dictionary.
                                    map[columnNames[i]] = value;
                                }

                                mapList.Add(map);
                            }
                            Util.Trace(sql + " Query was executed successfully.");

                        }
                        finally
                        {
                            // Don't leave the command hanging!
                            SQLite3.Finalize(stmt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw SQLiteDBException.New(DBErrorCode.SelectQueryFailed, SyncErrorMessages.DB_SELECT_QUERY_FAILED, e);
            }

            return mapList;
        }

        /// <summary>
        /// SQLite parameter indexes start at 1, so array element i-1 is bound to placeholder i. A
        /// null array binds nothing, and a null element binds SQL NULL.
        /// </summary>
        private static void BindParameters(SQLitePCL.sqlite3_stmt stmt, string[] parameters)
        {
            if (parameters == null) return;
            for (var i = 1; i <= parameters.Length; i++)
            {
                var p = (object)parameters[i - 1];
                if (p == null)
                {
                    SQLite3.BindNull(stmt, i);
                }
                else
                {
                    // Values are mapped by runtime type. bool becomes 1 or 0, and smaller integers
                    // become int. uint and long become 64-bit integers. float, double and decimal
                    // become double, so a decimal can lose digits. byte[] becomes a blob over its
                    // full length.
                    if (p is int)
                    {
                        SQLite3.BindInt(stmt, i, (int)p);
                    }
                    else if (p is string)
                    {
                        SQLite3.BindText(stmt, i, (string)p, -1, (IntPtr)(-1));
                    }
                    else if (p is byte)
                    {
                        SQLite3.BindInt(stmt, i, Convert.ToInt32(p));
                    }
                    else if (p is ushort)
                    {
                        SQLite3.BindInt(stmt, i, Convert.ToInt32(p));
                    }
                    else if (p is sbyte)
                    {
                        SQLite3.BindInt(stmt, i, Convert.ToInt32(p));
                    }
                    else if (p is short)
                    {
                        SQLite3.BindInt(stmt, i, Convert.ToInt32(p));
                    }
                    else if (p is bool)
                    {
                        SQLite3.BindInt(stmt, i, ((bool)p) ? 1 : 0);
                    }
                    else if (p is uint)
                    {
                        SQLite3.BindInt64(stmt, i, Convert.ToInt64(p));
                    }
                    else if (p is long)
                    {
                        SQLite3.BindInt64(stmt, i, Convert.ToInt64(p));
                    }
                    else if (p is float)
                    {
                        SQLite3.BindDouble(stmt, i, Convert.ToDouble(p));
                    }
                    else if (p is double)
                    {
                        SQLite3.BindDouble(stmt, i, Convert.ToDouble(p));
                    }
                    else if (p is decimal)
                    {
                        SQLite3.BindDouble(stmt, i, Convert.ToDouble(p));
                    }
                    else if (p is byte[])
                    {
                        SQLite3.BindBlob(stmt, i, (byte[])p, ((byte[])p).Length, (IntPtr)(-1));
                    }
                    else
                    {
                        // Any other type stops binding and throws GenericError, which the calling
                        // method wraps again.
                        throw new SQLiteDBException(DBErrorCode.GenericError, "Cannot store type: " + p.GetType());
                    }
                }
            }
        }

        /**
         * Query methods
         */

        public bool IsTableFound(string tableName)
        {
            // Stays false unless the lookup returns a row, and also when no connection is open.
            bool flag = false;
            try
            {
                if (sqliteDatabase != null)
                {
                    using (sqliteDatabase.Lock())
                    {
                        // The name is bound as a parameter. The = comparison uses SQLite's default
                        // binary collation, so the name must match in letter case.
                        string sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?";
                        var stmt = SQLite3.Prepare2(sqliteDatabase.Handle, sql);
                        try
                        {
                            BindParameters(stmt, new string[] { tableName });
                            while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                            {
                                flag = true;
                            }
                        }
                        finally
                        {
                            // Don't leave the command hanging!
                            SQLite3.Finalize(stmt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A table that does not exist simply returns false. This exception is raised only
                // when the lookup itself fails, even though its code is TableNotFound.
                throw SQLiteDBException.New(DBErrorCode.TableNotFound, "Cannot find " + tableName + " table::", e);
            }

            return flag;
        }
    }
}
