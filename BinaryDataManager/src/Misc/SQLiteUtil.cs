/*
 * Turns table names, column lists and name-to-value dictionaries into SQLite statements, with one
 * ? per value bound in dictionary order. Update, delete and insert prepare, step and dispose their
 * statement, then return the rows changed or the new rowid. Select alone takes the static mutex
 * and hands back an open statement that the caller reads, disposes and unlocks.
 */
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BinaryDataManager.Misc
{
    /// <summary>
    /// Builds and runs the statements of the download metadata. Names are quoted, values bound
    /// as parameters. ExecuteSelect holds mutex until the caller releases it.
    /// </summary>
    public static class SQLiteUtil
    {
        /// <summary>
        /// A Mutex is owned by a thread, so the ReleaseMutex that follows ExecuteSelect must run on
        /// the thread that called it.
        /// </summary>
        public static Mutex mutex = new Mutex();

        private static string Quote(string name)
        {
            // Doubling inner quotes keeps the name a single identifier: my"col becomes "my""col".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static string WhereClause(Dictionary<string, string> whereEquals)
        {
            if (whereEquals == null || whereEquals.Count == 0)
            {
                // No conditions means no clause, so update and delete reach every row.
                return "";
            }
            // {state: 64, blobid: a} gives WHERE "state" = ? AND "blobid" = ?; Keys and Values of
            // a Dictionary enumerate in the same order, so the bound values line up with the
            // placeholders.
            return " WHERE " + string.Join(" AND ", whereEquals.Keys.Select(k => Quote(k) + " = ?"));
        }

        private static void BindAll(SQLiteStatement statement, IEnumerable<string> values)
        {
            // SQLite parameter indexes start at 1.
            int index = 1;
            foreach (string value in values)
            {
                statement.Bind(index++, value);
            }
        }

        /// <summary>
        /// Selects the columns (all when null) of the rows matching whereEquals and returns the
        /// statement on the first row; DataCount is 0 when there is none.
        /// </summary>
        public static SQLiteStatement ExecuteSelect(SQLiteConnection connection, string tableName, List<string> columns, Dictionary<string, string> whereEquals)
        {
            mutex.WaitOne();
            try
            {
                string columnList = (columns == null || columns.Count == 0) ? "*" : string.Join(", ", columns.Select(Quote));
                SQLiteStatement statement = connection.Prepare("SELECT " + columnList + " FROM " + Quote(tableName) + WhereClause(whereEquals));
                if (whereEquals != null)
                {
                    BindAll(statement, whereEquals.Values);
                }
                // One step leaves the statement on the first row; the statement is not disposed
                // here.
                statement.Step();
                return statement;
            }
            catch
            {
                // Released before rethrowing, or a failed prepare would leave the mutex held and
                // block later selects from other threads.
                mutex.ReleaseMutex();
                throw;
            }
        }

        public static int ExecuteUpdate(SQLiteConnection connection, string tableName, Dictionary<string, string> values, Dictionary<string, string> whereEquals)
        {
            // SET placeholders precede WHERE ones, matching the concatenation below: SET "a" = ?,
            // "b" = ? WHERE "id" = ? binds a, b, then id.
            string sql = "UPDATE " + Quote(tableName) + " SET " + string.Join(", ", values.Keys.Select(k => Quote(k) + " = ?")) + WhereClause(whereEquals);
            using (SQLiteStatement statement = connection.Prepare(sql))
            {
                BindAll(statement, whereEquals == null ? values.Values : values.Values.Concat(whereEquals.Values));
                statement.Step();
            }
            // Changes() gives the rows the statement changed; it is 0 when no row matched.
            return connection.Changes();
        }

        public static int ExecuteDelete(SQLiteConnection connection, string tableName, Dictionary<string, string> whereEquals)
        {
            using (SQLiteStatement statement = connection.Prepare("DELETE FROM " + Quote(tableName) + WhereClause(whereEquals)))
            {
                if (whereEquals != null)
                {
                    BindAll(statement, whereEquals.Values);
                }
                statement.Step();
            }
            return connection.Changes();
        }

        /// <summary>
        /// Inserts one row and returns its rowid, or -1 when nothing was inserted.
        /// </summary>
        public static long ExecuteInsert(SQLiteConnection connection, string tableName, Dictionary<string, string> values)
        {
            string sql = "INSERT INTO " + Quote(tableName) + " (" + string.Join(", ", values.Keys.Select(Quote)) + ") VALUES (" + string.Join(", ", values.Keys.Select(k => "?")) + ")";
            using (SQLiteStatement statement = connection.Prepare(sql))
            {
                BindAll(statement, values.Values);
                statement.Step();
            }
            // LastInsertRowId keeps the rowid of an earlier insert on the connection, so it is
            // trusted only when this statement changed exactly one row.
            return connection.Changes() == 1 ? connection.LastInsertRowId() : -1;
        }
    }
}
