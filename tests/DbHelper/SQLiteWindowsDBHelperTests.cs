using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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

        private static string Header(string path)
        {
            byte[] head = new byte[16];
            using (var f = File.OpenRead(path)) f.ReadExactly(head);
            return Encoding.ASCII.GetString(head);
        }

        [Fact]
        public void PlainDatabaseIsPlainSQLite()
        {
            string path = Path.Combine(dir, "plain.db");
            ISQLiteDatabaseHelper db = SQLiteWindowsDBHelper.GetDBInstance(path);
            db.ExecuteQueries(new List<string> { "CREATE TABLE t (a INTEGER, b REAL)", "INSERT INTO t VALUES (7, 1.5)" }, true);
            var rows = db.ExecuteSelectQueryForPreparedStatements("SELECT a, b FROM t WHERE a = ?", new[] { "7" });
            SQLiteWindowsDBHelper.CloseConnection();

            Assert.Equal(7L, rows[0]["a"]);
            Assert.Equal(1.5, rows[0]["b"]);
            Assert.Equal("SQLite format 3\0", Header(path));
        }

        [Fact]
        public void WrongKeyOrNoKeyFailsOnKeyedDatabase()
        {
            string path = Path.Combine(dir, "keyed.db");
            SQLiteWindowsDBHelper.SetupDBWithEncryption(path, "right").ExecuteQueries(new List<string> { "CREATE TABLE t (a TEXT)" }, true);
            SQLiteWindowsDBHelper.CloseConnection();

            var e = Assert.Throws<SQLiteDBException>(() => SQLiteWindowsDBHelper.SetupDBWithEncryption(path, "wrong"));
            Assert.Equal(DBErrorCode.SqlcipherFailedToEncryptDatabase, e.ErrorCode);

            var plain = SQLiteWindowsDBHelper.GetDBInstance(path);
            Assert.Throws<SQLiteDBException>(() => plain.ExecuteSelectQuery("SELECT * FROM t"));
        }

        [Fact]
        public void RawQueriesRollBackOnErrorOrKeepTheRestWithoutAndErrorsCarryTheirCode()
        {
            ISQLiteDatabaseHelper db = SQLiteWindowsDBHelper.GetDBInstance(Path.Combine(dir, "tx.db"));
            db.ExecuteQueries(new List<string> { "CREATE TABLE t (a INTEGER PRIMARY KEY)" }, true);

            var e = Assert.Throws<SQLiteDBException>(() => db.ExecuteQueries(
                new List<string> { "INSERT INTO t VALUES (1)", "INSERT INTO t VALUES (1)" }, true));
            Assert.Equal(DBErrorCode.ConstraintError, e.ErrorCode);
            Assert.Empty(db.ExecuteSelectQuery("SELECT a FROM t"));

            db.ExecuteQueries(new List<string> { "INSERT INTO t VALUES (1)", "NOT SQL", "INSERT INTO t VALUES (2)" }, false);
            Assert.Equal(2, db.ExecuteSelectQuery("SELECT a FROM t").Count);

            e = Assert.Throws<SQLiteDBException>(() => db.ExecuteSelectQuery("SELECT * FROM missing"));
            Assert.Equal(DBErrorCode.TableNotFound, e.ErrorCode);
        }
    }
}
