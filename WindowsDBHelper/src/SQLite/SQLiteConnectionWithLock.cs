/*
 * Wraps a sqlite-net connection so that it is opened through the SQLite3 Multiple Ciphers
 * provider, can be keyed for encryption, and can be guarded by a per-connection monitor lock.
 * Callers take Lock() in a using block around their work and call Key() right after construction
 * when encryption is wanted. They use ExecuteQueries or ExecuteCommands to run a list of
 * statements inside one transaction that is begun and committed here. The rollbackOnError flag
 * decides whether a failing statement aborts the list and propagates, or is traced and skipped
 * while the rest commit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using SQLite;


namespace WindowsDBHelper.SQLite
{
    internal class SQLiteConnectionWithLock : SQLiteConnection
    {
        readonly object _lockPoint = new object();

        /// <summary>
        /// A static constructor runs before the first instance is built, so the base constructor
        /// below already opens the database through the cipher provider.
        /// </summary>
        static SQLiteConnectionWithLock()
        {
            // sqlite-net's own static initialisation installs the e_sqlite3 provider, which has no
            // cipher; run it first, then switch to SQLite3 Multiple Ciphers so Key() encrypts.
            RuntimeHelpers.RunClassConstructor(typeof(SQLiteConnection).TypeHandle);
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());
        }

        /// <summary>
        /// Only the database path and the StoreDateTimeAsTicks flag are taken from the connection
        /// string.
        /// </summary>
        public SQLiteConnectionWithLock(SQLiteConnectionString connectionString, SQLiteOpenFlags openFlags)
            : base(connectionString.DatabasePath, openFlags, connectionString.StoreDateTimeAsTicks)
        {

        }

        /// <summary>
        /// Applies the encryption key; it must run before any other statement on the connection.
        /// </summary>
        public void Key(string password)
        {
            // The password is passed as its UTF-8 bytes, and any non-OK result becomes an
            // SQLiteException carrying the connection's error message.
            var result = (SQLite3.Result)SQLitePCL.raw.sqlite3_key(Handle, Encoding.UTF8.GetBytes(password));
            if (result != SQLite3.Result.OK)
                throw SQLiteException.New(result, SQLite3.GetErrmsg(Handle));
        }

        public IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        /// <summary>
        /// Enters the monitor in its constructor and leaves it in Dispose, so the lock is held
        /// exactly for the using block. The monitor is reentrant, and Dispose must run on the
        /// thread that took it.
        /// </summary>
        private class LockWrapper : IDisposable
        {
            object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                Monitor.Enter(_lockPoint);
            }

            public void Dispose()
            {
                Monitor.Exit(_lockPoint);
            }
        }

        #region Transaction Sync Methods

        internal void ExecuteQueries(List<String> queries, bool rollbackOnError)
        {
            try
            {
                BeginTransaction();
                if (rollbackOnError)
                {
                    // With rollbackOnError set, the first failing query throws out of this block.
                    // That stops the remaining queries and skips Commit, and the outer catch
                    // traces the exception and rethrows it.
                    base.RunInTransaction(() =>
                    {
                        foreach (String rawQuery in queries)
                        {
                            SQLiteCommand command = new SQLiteCommand(this);
                            command.CommandText = rawQuery;
                            Util.Trace("ExecuteQueries RunInTransaction: " + command);
                            int result = command.ExecuteNonQuery();
                            Util.Trace("Query was executed successfully.");
                            Util.Trace(result + " row(s) effected");
                        }
                        
                    });
                }
                else
                {
                    foreach (String rawQuery in queries)
                    {
                        // Without rollbackOnError, each failure is traced and the loop moves on,
                        // so the queries that succeed are committed together.
                        try
                        {
                            SQLiteCommand command = new SQLiteCommand(this);
                            command.CommandText = rawQuery;
                            Util.Trace("ExecuteQueries: " + command);
                            int result = command.ExecuteNonQuery();
                            Util.Trace("Query was executed successfully.");
                            Util.Trace(result + " row(s) effected");
                        }
                        catch (Exception e)
                        {
                            Util.Trace("Exception in ExecuteQueries " + e.Message);
                        }
                    }
                }
                Util.Trace("committing transaction");
                Commit();
            }
            catch (Exception e)
            {
                // When rollbackOnError is false, even a failure of BeginTransaction or Commit is
                // only traced and is not reported to the caller.
                Util.Trace("Exception in ExecuteQueries " + e.Message);
                if (rollbackOnError)
                    throw e;
            }
            
        }
        internal void ExecuteCommands(List<SQLiteCommand> commands, bool rollbackOnError)
        {
            try
            {
                BeginTransaction();
                foreach (SQLiteCommand command in commands)
                {
                    // Example with three commands where the second fails: with rollbackOnError,
                    // the exception goes to the outer catch, which rolls back so none persist;
                    // without it, the first and third are committed.
                    try
                    {
                        Util.Trace("ExecuteCommands: " + command);
                        int result = command.ExecuteNonQuery();
                        Util.Trace("Query was executed successfully.");
                        Util.Trace(result + " row(s) effected");
                    }
                    catch (Exception e)
                    {
                        Util.Trace("Exception in ExecuteCommands " + e.Message);
                        if (rollbackOnError)
                            throw e;
                    }
                }
                Util.Trace("committing transaction");
                Commit();

            }
            catch (Exception e)
            {
                Util.Trace("Exception in ExecuteCommands " + e.Message);
                if (rollbackOnError)
                {
                    Rollback();
                    throw e;
                }
            }
        }

        #endregion
    }
}
