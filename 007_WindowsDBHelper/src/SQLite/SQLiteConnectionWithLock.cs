using System;
using System.Collections.Generic;
using System.Threading;
using SQLite;


namespace WindowsDBHelper.SQLite
{
    /// <summary>
    /// A sqlite-net connection with an added lock object; Lock() must be disposed on the same
    /// thread, as Monitor.Exit requires the thread that entered.
    /// </summary>
    internal class SQLiteConnectionWithLock : SQLiteConnection
    {
        readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(SQLiteConnectionString connectionString, SQLiteOpenFlags openFlags)
            : base(connectionString.DatabasePath, openFlags, connectionString.StoreDateTimeAsTicks)
        {

        }

        public IDisposable Lock()
        {
            // Use in a using block; the monitor is held from construction until Dispose.
            return new LockWrapper(_lockPoint);
        }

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

        /// <summary>
        /// With rollbackOnError, the first failing query aborts the whole list and the error is
        /// rethrown; otherwise each failure is traced and skipped, the rest commit, and nothing is
        /// thrown.
        /// </summary>
        internal void ExecuteQueries(List<String> queries, bool rollbackOnError)
        {
            try
            {
                // This outer transaction wraps the RunInTransaction call, which nests inside it as
                // a savepoint in sqlite-net.
                BeginTransaction();
                if (rollbackOnError)
                {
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
                // Without rollbackOnError this commit also keeps every query that succeeded around
                // the failed ones.
                Commit();
            }
            catch (Exception e)
            {
                Util.Trace("Exception in ExecuteQueries " + e.Message);
                if (rollbackOnError)
                    throw e;
            }
            
        }
        /// <summary>
        /// Same contract as ExecuteQueries, but for commands already built with their parameters
        /// bound.
        /// </summary>
        internal void ExecuteCommands(List<SQLiteCommand> commands, bool rollbackOnError)
        {
            try
            {
                BeginTransaction();
                foreach (SQLiteCommand command in commands)
                {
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
                        // Leaves the loop so the outer handler rolls back the whole transaction
                        // before the error goes on.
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
                // Without rollbackOnError a failure of BeginTransaction or Commit is traced and
                // then dropped.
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
