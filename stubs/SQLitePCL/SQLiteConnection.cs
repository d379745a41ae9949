// Stands in for the old portable SQLite wrapper API (SQLitePCL.SQLiteConnection, SQLiteStatement)
// that 001's DownloadTaskUtil and its SQLite helpers call, handing on to SQLitePCLRaw.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace SQLitePCL
{
    /// <summary>
    /// A connection to one database file, opened (and created) by the constructor.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        private sqlite3 handle;

        static SQLiteConnection()
        {
            // Same provider as the rest of the program: sqlite-net's static initialisation
            // first, then SQLite3 Multiple Ciphers.
            RuntimeHelpers.RunClassConstructor(typeof(SQLite.SQLiteConnection).TypeHandle);
            raw.SetProvider(new SQLite3Provider_sqlite3mc());
        }

        public SQLiteConnection(string fileName)
        {
            int rc = raw.sqlite3_open_v2(fileName, out handle, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_FULLMUTEX, null);
            if (rc != raw.SQLITE_OK)
            {
                string message = handle == null ? "cannot open " + fileName : raw.sqlite3_errmsg(handle).utf8_to_string();
                handle?.Dispose();
                throw new SQLiteException(message);
            }
            raw.sqlite3_busy_timeout(handle, 10000);
        }

        internal sqlite3 Handle { get { return handle; } }

        public SQLiteStatement Prepare(string sql)
        {
            sqlite3_stmt statement;
            int rc = raw.sqlite3_prepare_v2(handle, sql, out statement);
            if (rc != raw.SQLITE_OK)
            {
                statement?.Dispose();
                throw new SQLiteException(raw.sqlite3_errmsg(handle).utf8_to_string());
            }
            return new SQLiteStatement(this, statement);
        }

        public long LastInsertRowId()
        {
            return raw.sqlite3_last_insert_rowid(handle);
        }

        public int Changes()
        {
            return raw.sqlite3_changes(handle);
        }

        public void Dispose()
        {
            if (handle != null)
            {
                handle.Dispose();
                handle = null;
            }
        }
    }

    /// <summary>
    /// A prepared statement: bind, step, then read the current row by column name.
    /// </summary>
    public class SQLiteStatement : IDisposable
    {
        private readonly SQLiteConnection connection;
        private sqlite3_stmt statement;
        private bool hasRow;

        internal SQLiteStatement(SQLiteConnection connection, sqlite3_stmt statement)
        {
            this.connection = connection;
            this.statement = statement;
        }

        /// <summary>Binds a text to the 1-based parameter index; null binds NULL.</summary>
        public void Bind(int index, string value)
        {
            // Only text or NULL is bound; the portable wrapper's Bind takes an object and binds
            // integers, doubles and blobs by their type.
            int rc = value == null ? raw.sqlite3_bind_null(statement, index) : raw.sqlite3_bind_text(statement, index, value);
            if (rc != raw.SQLITE_OK)
            {
                throw new SQLiteException(raw.sqlite3_errmsg(connection.Handle).utf8_to_string());
            }
        }

        /// <summary>
        /// Returns nothing, so a caller can tell a row from the end only through DataCount; the
        /// portable wrapper's Step returns the SQLiteResult code.
        /// </summary>
        public void Step()
        {
            int rc = raw.sqlite3_step(statement);
            hasRow = rc == raw.SQLITE_ROW;
            if (rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE)
            {
                throw new SQLiteException(raw.sqlite3_errmsg(connection.Handle).utf8_to_string());
            }
        }

        /// <summary>Number of columns in the current row; 0 when there is no row.</summary>
        public int DataCount
        {
            get { return hasRow ? raw.sqlite3_data_count(statement) : 0; }
        }

        public string ColumnName(int index)
        {
            return raw.sqlite3_column_name(statement, index).utf8_to_string();
        }

        public object this[string columnName]
        {
            get
            {
                for (int i = 0; i < raw.sqlite3_column_count(statement); i++)
                {
                    if (string.Equals(ColumnName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        switch (raw.sqlite3_column_type(statement, i))
                        {
                            case raw.SQLITE_INTEGER:
                                return raw.sqlite3_column_int64(statement, i);
                            case raw.SQLITE_FLOAT:
                                return raw.sqlite3_column_double(statement, i);
                            case raw.SQLITE_TEXT:
                                return raw.sqlite3_column_text(statement, i).utf8_to_string();
                            case raw.SQLITE_BLOB:
                                return raw.sqlite3_column_blob(statement, i).ToArray();
                            default:
                                return null;
                        }
                    }
                }
                throw new KeyNotFoundException("No column " + columnName + " in the result");
            }
        }

        public void Dispose()
        {
            if (statement != null)
            {
                statement.Dispose();
                statement = null;
            }
        }
    }

    public class SQLiteException : Exception
    {
        public SQLiteException(string message) : base(message)
        {
        }
    }
}
