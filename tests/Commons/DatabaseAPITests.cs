/*
 * Exercises DatabaseAPI over SQLite: each test opens a database file in its own temp folder,
 * builds statements with the prepared-statement builders, runs them through the different execute
 * paths, and checks the rows or the DatabaseException error codes. OpenItems gives each test an
 * empty item table to work on. Dispose calls the static SQLiteWindowsDBHelper.CloseConnection
 * before it deletes the folder that holds the database file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using SDKCommons.CommonUtility;
using SDKCommons.Database;
using SDKCommons.Database.Constants;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;
using WindowsDBHelper.Database;
using Xunit;

namespace Sdk.Tests.Commons
{
    public class DatabaseAPITests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance gives every test its own folder. xUnit makes a new instance
        /// for each test method, so tests never share a database file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "commons-db-" + Guid.NewGuid().ToString("N"));

        public DatabaseAPITests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // This call is made on the helper type, not on db, so it acts on state the helper
            // class holds rather than on this test's DatabaseAPI object.
            SQLiteWindowsDBHelper.CloseConnection();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Builds one column entry in the shape the builders take: the first key maps the column
        /// name to its value, and the second maps CommonConstants.Datatype to its type. For
        /// example, Column("id", 1, Integer) gives { "id": 1, Datatype: Integer }, in that order.
        /// </summary>
        private static OrderedDictionary Column(string name, object value, ObjectAttributeDataType type)
        {
            return new OrderedDictionary { { name, value }, { CommonConstants.Datatype, type } };
        }

        /// <summary>
        /// Opens or creates the named file under dir, with null as the second argument. It then
        /// creates table item with an INTEGER PRIMARY KEY id, a TEXT name and a REAL price.
        /// </summary>
        private DatabaseAPI OpenItems(string file)
        {
            DatabaseAPI db = DatabaseAPI.InitializeDatabase(Path.Combine(dir, file), null);
            db.ExecuteQueriesAsTransaction(new List<string> { "CREATE TABLE item (id INTEGER PRIMARY KEY, name TEXT, price REAL)" });
            return db;
        }

        [Fact]
        public void BuiltStatementsInsertReplaceUpdateDeleteBulkAndSelect()
        {
            DatabaseAPI db = OpenItems("items.db");

            // A single-row insert of (1, apple, 1.5). The trailing empty OrderedDictionary goes in
            // with the column entries, and Build is expected to accept it.
            var insert = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.Create)
                .AddInsertValuesMap(new List<OrderedDictionary> {
                    Column("id", 1, ObjectAttributeDataType.Integer), Column("name", "apple", ObjectAttributeDataType.Text), Column("price", 1.5, ObjectAttributeDataType.Real), new OrderedDictionary() })
                .Build();
            // The first list pairs each column with its type, and each row lists its values in
            // that same order. So {2, pear, 2.0} and {3, plum, 3.0} fill id, name and price.
            var bulk = CommonUtility.GetBulkInsertColumnValuesBuilder(
                new List<KeyValuePair<string, object>> {
                    new KeyValuePair<string, object>("id", ObjectAttributeDataType.Integer),
                    new KeyValuePair<string, object>("name", ObjectAttributeDataType.String),
                    new KeyValuePair<string, object>("price", ObjectAttributeDataType.Numeric) },
                new List<List<object>> { new List<object> { 2, "pear", 2.0 }, new List<object> { 3, "plum", 3.0 } }).Build();
            var bulkInsert = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.Create)
                .AddBulkInsertColumnValues(bulk).Build();
            // Both inserts run in one transaction, which leaves rows 1, 2 and 3.
            db.ExecutePreparedStatementsAsTransaction(new List<PreparedStatement> { insert, bulkInsert });

            // InsertOrReplace on id 2 overwrites pear with pear2 at 2.5 instead of failing on the
            // duplicate primary key.
            var replace = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.InsertOrReplace)
                .AddInsertValuesMap(new List<OrderedDictionary> {
                    Column("id", 2, ObjectAttributeDataType.Integer), Column("name", "pear2", ObjectAttributeDataType.Text), Column("price", 2.5, ObjectAttributeDataType.Real) })
                .Build();
            // Sets price to 9.0 where id is 1. Each list again ends with an empty map.
            var update = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.Update)
                .AddUpdateColumnsMap(new List<OrderedDictionary> { Column("price", 9.0, ObjectAttributeDataType.Real), new OrderedDictionary() })
                .AddWhereConditionMap(new List<OrderedDictionary> { Column("id", 1, ObjectAttributeDataType.Integer), new OrderedDictionary() })
                .Build();
            // The where clause comes from GetConditionBuilderForDelete on id 3. Afterwards the
            // select finds only ids 1 and 2.
            var delete = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.Delete)
                .AddWhereConditionBuilder(new WhereConditionBuilder().AppendCondition(CommonUtility.GetConditionBuilderForDelete("id", ObjectAttributeDataType.Integer, 3).Build()))
                .Build();
            // The replace and the update go through the list form, and the delete through the
            // single-statement form, so each non-select execute path is used once.
            db.ExecutePreparedStatements(new List<PreparedStatement> { replace, update });
            db.ExecutePreparedStatement(delete);

            // Keeps rows whose id is in (1, 2, 3) and whose price is above 0, orders them by id
            // descending, and takes at most 10 rows from offset 0. After the steps above, that is
            // id 2 (pear2, 2.5) and then id 1 (price 9.0).
            var select = PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.Read)
                .AddProjectionColumns(new List<string> { "id", "name", "price" })
                .AddWhereConditionBuilder(new WhereConditionBuilder()
                    .AppendCondition(new ConditionBuilder("id", ConditionalOperators.In, new List<KeyValuePair<SQLDataType, object>> {
                        new KeyValuePair<SQLDataType, object>(SQLDataType.SQLINT, 1), new KeyValuePair<SQLDataType, object>(SQLDataType.SQLINT, 2),
                        new KeyValuePair<SQLDataType, object>(SQLDataType.SQLINT, 3) }).Build())
                    .AppendConjunction(ConjunctiveOperators.And)
                    .AppendCondition(new ConditionBuilder("price", ConditionalOperators.GreaterThan, new KeyValuePair<SQLDataType, object>(SQLDataType.SQLREAL, 0)).Build()))
                .AddOrderByMap(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "id", "DESC" } } })
                .AddLimitCondition(10, 0)
                .Build();
            var rows = db.ExecuteSelectPreparedStatement(select);

            Assert.Equal(2, rows.Count);
            // Integer columns come back as long, so the ids are compared with 2L and 1L. REAL
            // columns are compared as doubles.
            Assert.Equal(2L, rows[0]["id"]);
            Assert.Equal("pear2", rows[0]["name"]);
            Assert.Equal(2.5, rows[0]["price"]);
            Assert.Equal(1L, rows[1]["id"]);
            Assert.Equal(9.0, rows[1]["price"]);
        }

        [Fact]
        public void FailingTransactionsRollBackAndReportTheirCodes()
        {
            DatabaseAPI db = OpenItems("tx.db");

            // The second insert repeats primary key 1, so the transaction fails with 2003. The
            // empty select right after it shows that the first insert was rolled back too.
            var e = Assert.Throws<DatabaseException>(() => db.ExecuteQueriesAsTransaction(new List<string> {
                "INSERT INTO item (id, name) VALUES (1, 'a')", "INSERT INTO item (id, name) VALUES (1, 'b')" }));
            Assert.Equal(2003, e.ErrorCode);
            Assert.Empty(db.ExecuteSelectQuery("SELECT * FROM item"));

            // The same check with prepared statements. The parameters bind in order to the two ?
            // placeholders, and the repeated id 5 makes the second statement fail.
            var first = new CUDPreparedStatement("INSERT INTO item (id, name) VALUES (?, ?)",
                new List<KeyValuePair<SQLDataType, object>> { new KeyValuePair<SQLDataType, object>(SQLDataType.SQLINT, 5), new KeyValuePair<SQLDataType, object>(SQLDataType.SQLTEXT, "x") });
            var clash = new CUDPreparedStatement("INSERT INTO item (id, name) VALUES (?, ?)",
                new List<KeyValuePair<SQLDataType, object>> { new KeyValuePair<SQLDataType, object>(SQLDataType.SQLINT, 5), new KeyValuePair<SQLDataType, object>(SQLDataType.SQLTEXT, "y") });
            e = Assert.Throws<DatabaseException>(() => db.ExecutePreparedStatementsAsTransaction(new List<PreparedStatement> { first, clash }));
            Assert.Equal(2003, e.ErrorCode);
            Assert.Empty(db.ExecuteSelectQuery("SELECT * FROM item"));

            // A select on a missing table is expected to give 2001. An empty query list gives 2000
            // instead of silently doing nothing.
            e = Assert.Throws<DatabaseException>(() => db.ExecuteSelectQuery("SELECT * FROM nothing"));
            Assert.Equal(2001, e.ErrorCode);
            e = Assert.Throws<DatabaseException>(() => db.ExecuteQueriesAsTransaction(new List<string>()));
            Assert.Equal(2000, e.ErrorCode);
        }

        [Fact]
        public void BuildersRefuseMalformedInput()
        {
            // A Create builder with no values is refused at Build with 2900. An undefined enum
            // value (99) is refused with 2901 by the factory itself, before any Build.
            var e = Assert.Throws<DatabaseException>(() => PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", PreparedStatementBuilderType.Create).Build());
            Assert.Equal(2900, e.ErrorCode);
            e = Assert.Throws<DatabaseException>(() => PreparedStatementBuilderFactory.GetPreparedStatementForTableName("item", (PreparedStatementBuilderType)99));
            Assert.Equal(2901, e.ErrorCode);
            // An In condition with an empty value list gives 2902. So does a bulk row with two
            // values for one declared column.
            e = Assert.Throws<DatabaseException>(() => new ConditionBuilder("id", ConditionalOperators.In, new List<KeyValuePair<SQLDataType, object>>()).Build());
            Assert.Equal(2902, e.ErrorCode);
            e = Assert.Throws<DatabaseException>(() => CommonUtility.GetBulkInsertColumnValuesBuilder(
                new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("id", ObjectAttributeDataType.Integer) },
                new List<List<object>> { new List<object> { 1, 2 } }).Build());
            Assert.Equal(2902, e.ErrorCode);
            // A conjunction on a builder that holds no condition yet is refused. Only the
            // exception type is checked.
            var where = new WhereConditionBuilder();
            Assert.Throws<DatabaseException>(() => where.AppendConjunction(ConjunctiveOperators.And));
        }
    }
}
