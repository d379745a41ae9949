/*
 * Tests the raw SQLite helper without the DatabaseAPI layer. A batch run without rollback keeps
 * the statements that succeed, and a select on a missing table raises SQLiteDBException carrying
 * DBErrorCode.TableNotFound. Each instance uses its own temp folder, which Dispose deletes after
 * closing the helper's connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WindowsDBHelper.Database;
using WindowsDBHelper.Exceptions;
using Xunit;

namespace Sdk.Tests.DbHelper
{
    public class SQLiteWindowsDBHelperTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dbhelper-" + Guid.NewGuid().ToString("N"));

        public SQLiteWindowsDBHelperTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            SQLiteWindowsDBHelper.CloseConnection();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RawQueriesWithoutRollbackKeepTheRestAndErrorsCarryTheirCode()
        {
            ISQLiteDatabaseHelper db = SQLiteWindowsDBHelper.GetDBInstance(Path.Combine(dir, "tx.db"));
            db.ExecuteQueries(new List<string> { "CREATE TABLE t (a INTEGER PRIMARY KEY)" }, true);

            // With false as the second argument, "NOT SQL" fails but neither insert is undone, so
            // the count is 2.
            db.ExecuteQueries(new List<string> { "INSERT INTO t VALUES (1)", "NOT SQL", "INSERT INTO t VALUES (2)" }, false);
            Assert.Equal(2, db.ExecuteSelectQuery("SELECT a FROM t").Count);

            var e = Assert.Throws<SQLiteDBException>(() => db.ExecuteSelectQuery("SELECT * FROM missing"));
            Assert.Equal(DBErrorCode.TableNotFound, e.ErrorCode);
        }
    }
}
