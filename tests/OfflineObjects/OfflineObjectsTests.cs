/*
 * Each test starts a StubServer and hands Run a new database folder, a script prelude and a chain
 * of named steps. It then reads the printed results with Ok, ErrCode and Names from OfflineScript.
 * The checks cover the JSON results, the numeric error codes and the requests the stub server
 * recorded. Setup() is the usual first step, and later steps read earlier results through R.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;
using static Sdk.Tests.OfflineScript;

namespace Sdk.Tests
{
    /// <summary>
    /// The offline objects jobs as a script reaches them through the start (OfflineObjectsFFI,
    /// ObjectSyncFFI, ObjectServiceSyncFFI, GlobalRequestParamsFFI, HttpIntegrityFFI), against the
    /// stub server's "Library" service (Author 1-n Book, cascade). Each script runs its steps one
    /// after another: a step's callback prints "tag ok result" (kept as R.tag) or "tag err error" and
    /// starts the next.
    /// </summary>
    public class OfflineObjectsTests
    {
        [Fact]
        public void SetupCreatesTablesFromServerMetadataAndALaterSetupUsesTheStoredMetadata()
        {
            using (var server = new StubServer())
            {
                // The "again" step runs two setups in a row: the first one's callback starts the
                // second.
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("tables", "OfflineObjectsFFI.ExecuteSelectQuery(\"select name from sqlite_master where type = 'table' order by name\", OK, ERR)"),
                    S("empty", "OfflineObjectsFFI.SyncSetup({}, opts, OK, ERR)"),
                    S("again", "OfflineObjectsFFI.SyncSetup(services, opts, function () { OfflineObjectsFFI.SyncSetup(services, opts, OK, ERR); }, ERR)"));
                Assert.Equal(0, Ok(output, "setup").GetProperty("status").GetInt32());
                string[] tables = Names(Ok(output, "tables"), "name");
                // Each object gets its own table plus _HISTORY and _ORIGINAL tables, next to two
                // metadata tables.
                foreach (string table in new[] { "Author", "Author_HISTORY", "Author_ORIGINAL", "Book", "Book_HISTORY", "Book_ORIGINAL", "konysyncMETADATA", "konysyncMETAINFO" })
                {
                    Assert.Contains(table, tables);
                }
                // A setup of no services is done at once and leaves no setup marked as running.
                Assert.Equal(0, Ok(output, "empty").GetProperty("status").GetInt32());
                Assert.Equal(0, Ok(output, "again").GetProperty("status").GetInt32());
                // Three setups name the Library service, but only one metadata request reaches the
                // server. The later setups use the metadata already stored.
                Assert.Equal(1, server.Requests().Count(r => r.Path == "/metadata/Library"));
            }
        }

        [Fact]
        public void ResetAndDropClearTheOfflineData()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("create", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, {}, OK, ERR)"),
                    S("reset", "OfflineObjectsFFI.SyncReset(services, opts, OK, ERR)"),
                    S("afterreset", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"),
                    S("create2", "o.CreateSDKObjectRecord('Author', { name: 'Bo' }, {}, OK, ERR)"),
                    S("drop", "OfflineObjectsFFI.SyncDrop(opts, OK, ERR)"),
                    S("afterdrop", "OfflineObjectsFFI.ExecuteSelectQuery(\"select name from sqlite_master where type = 'table'\", OK, ERR)"));
                Assert.Equal("Ann", Ok(output, "create").GetProperty("name").GetString());
                Assert.Equal(0, Ok(output, "reset").GetProperty("status").GetInt32());
                Assert.Equal(0, Ok(output, "afterreset").GetArrayLength());
                // Two metadata requests are recorded, one from the first setup and one from the
                // setup inside SyncReset.
                Assert.Equal(2, server.Requests().Count(r => r.Path == "/metadata/Library"));
                // The reset's setup made the tables anew, so generated ids start again at -1.
                Assert.Equal(-1, Ok(output, "create2").GetProperty("id").GetInt32());
                // After the drop, sqlite_master lists no tables at all.
                Assert.Equal(0, Ok(output, "afterdrop").GetArrayLength());
            }
        }

        [Fact]
        public void SetupRefusesASecondSetupWhileOneRunsAMissingDbFolderAndBadMetadata()
        {
            // The hook edits the stub's Library metadata file before serving, renaming the
            // "timestamp" key to "notimestamp". The setup therefore gets metadata it cannot use.
            using (var server = new StubServer(data => File.WriteAllText(Path.Combine(data, "metadata", "Library.json"),
                File.ReadAllText(Path.Combine(data, "metadata", "Library.json")).Replace("\"timestamp\"", "\"notimestamp\""))))
            {
                // There is no Setup() step here. "first" starts a setup and starts a second one
                // before the first finishes, and the second one's callbacks print under the tag
                // "second".
                string output = Run(server, NewDb(),
                    "",
                    S("first", "OfflineObjectsFFI.SyncSetup(services, opts, OK, ERR); " +
                        "OfflineObjectsFFI.SyncSetup(services, opts, function (r) { Debug.writeln('second ok ' + show(r)); }, function (e) { Debug.writeln('second err ' + show(e)); })"),
                    S("nofolder", "OfflineObjectsFFI.SyncSetup(services, { deviceDbPath: '/no/such/folder/h5' }, OK, ERR)"));
                // The second setup is refused with 2353 while the first is running. The first then
                // fails on the edited metadata with 2332, and a database path in a missing folder
                // gives 2013.
                Assert.Equal(2353, ErrCode(output, "second"));
                Assert.Equal(2332, ErrCode(output, "first"));
                Assert.Equal(2013, ErrCode(output, "nofolder"));
            }
        }

        [Fact]
        public void EncryptionKeyEncryptsTheDatabaseFile()
        {
            using (var server = new StubServer())
            {
                string db = NewDb();
                // The prelude sets the encryption key in opts before any step runs.
                string output = Run(server, db, "opts.deviceDbEncryptionKey = 'secret-key';\n",
                    Setup(),
                    S("create", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, {}, OK, ERR)"),
                    S("read", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"));
                Assert.Equal("Ann", Ok(output, "read")[0].GetProperty("name").GetString());
                // On a copy of the encrypted file, a setup without the key fails and leaves no
                // setup marked as running.
                string copy = NewDb();
                File.Copy(Path.Combine(db, "sync.db"), Path.Combine(copy, "sync.db"));
                // Backslashes become slashes so the path stays intact inside the single-quoted
                // script string. "nokey" opens the copy without a key and is expected to fail with
                // 2003. "again" then sets up in a new folder.
                string later = Run(server, copy, "var fresh = { deviceDbPath: '" + NewDb().Replace("\\", "/") + "' };\n",
                    Setup("nokey"),
                    S("again", "OfflineObjectsFFI.SyncSetup(services, fresh, OK, ERR)"));
                Assert.Equal(2003, ErrCode(later, "nokey"));
                Assert.Equal(0, Ok(later, "again").GetProperty("status").GetInt32());
                byte[] head = new byte[16];
                // FileShare.ReadWrite lets the header be read even if another handle still has the
                // file open.
                using (var file = new FileStream(Path.Combine(db, "sync.db"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.ReadExactly(head, 0, 16);
                }
                // A plain SQLite file begins with these 16 header bytes, so any other header shows
                // that the file was written encrypted.
                Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));
            }
        }

        [Fact]
        public void CreateReadUpdateAndDeleteRecords()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("author", "o.CreateSDKObjectRecord('Author', { name: 'Ann', country: 'NO' }, {}, OK, ERR)"),
                    S("author2", "o.CreateSDKObjectRecord('Author', { name: 'Bo', country: 'SE' }, {}, OK, ERR)"),
                    S("book1", "o.CreateSDKObjectRecord('Book', { id: 1, authorId: R.author.id, title: 'B', price: 5 }, {}, OK, ERR)"),
                    S("book2", "o.CreateSDKObjectRecord('Book', { id: 2, authorId: R.author.id, title: 'A', price: 7 }, {}, OK, ERR)"),
                    S("book3", "o.CreateSDKObjectRecord('Book', { id: 3, authorId: R.author2.id, title: 'C', price: 9 }, {}, OK, ERR)"),
                    S("bypk", "o.ReadSDKObjectRecord('Book', { primaryKeys: { id: 2 } }, OK, ERR)"),
                    S("where", "o.ReadSDKObjectRecord('Book', { whereCondition: { authorId: R.author.id }, projectionColumns: ['id', 'title'], orderByMap: [{ title: 'ASC' }] }, OK, ERR)"),
                    S("updpk", "o.UpdateSDKObjectRecord('Book', { title: 'B2' }, { primaryKeys: { id: 1 } }, OK, ERR)"),
                    S("updwhere", "o.UpdateSDKObject('Book', { price: 1 }, { whereCondition: { authorId: R.author.id } }, OK, ERR)"),
                    S("afterupd", "o.ReadSDKObjectRecord('Book', { orderByMap: [{ id: 'ASC' }] }, OK, ERR)"),
                    S("delpk", "o.DeleteSDKObjectRecord('Book', { primaryKeys: { id: 3 } }, OK, ERR)"),
                    S("afterdelpk", "o.ReadSDKObjectRecord('Book', {}, OK, ERR)"),
                    S("delall", "o.DeleteSDKObject('Author', {}, OK, ERR)"),
                    S("authors", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"),
                    S("books", "o.ReadSDKObjectRecord('Book', {}, OK, ERR)"));
                int first = Ok(output, "author").GetProperty("id").GetInt32();
                Assert.True(first < 0);
                Assert.Equal(first - 1, Ok(output, "author2").GetProperty("id").GetInt32());
                Assert.Equal(new[] { "A" }, Names(Ok(output, "bypk"), "title"));
                JsonElement where = Ok(output, "where");
                Assert.Equal(new[] { "A", "B" }, Names(where, "title"));
                Assert.False(where[0].TryGetProperty("price", out _));
                Assert.Equal(1, Ok(output, "updpk").GetInt32());
                Assert.Equal(2, Ok(output, "updwhere").GetInt32());
                JsonElement after = Ok(output, "afterupd");
                // After the updates, book 1 is titled B2, books 1 and 2 cost 1, and book 3 still
                // costs 9. Names yields strings, hence "1" and "9".
                Assert.Equal(new[] { "B2", "A", "C" }, Names(after, "title"));
                Assert.Equal(new[] { "1", "1", "9" }, Names(after, "price"));
                Assert.True(Ok(output, "delpk").GetBoolean());
                // The read sets no order, so the ids are sorted before they are compared.
                Assert.Equal(new[] { "1", "2" }, Names(Ok(output, "afterdelpk"), "id").OrderBy(x => x).ToArray());
                // Deleting every author also empties Book, which follows from the cascade in the
                // Library metadata.
                Assert.True(Ok(output, "delall").GetBoolean());
                Assert.Equal(0, Ok(output, "authors").GetArrayLength());
                Assert.Equal(0, Ok(output, "books").GetArrayLength());
            }
        }

        [Fact]
        public void RecordChecksRefuseBadRecords()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("nonull", "o.CreateSDKObjectRecord('Author', { country: 'NO' }, {}, OK, ERR)"),
                    S("unknown", "o.CreateSDKObjectRecord('Author', { name: 'Ann', shoe: 42 }, {}, OK, ERR)"),
                    S("noparent", "o.CreateSDKObjectRecord('Book', { id: 1, authorId: -99, title: 'T' }, {}, OK, ERR)"),
                    S("nomatch", "o.UpdateSDKObjectRecord('Author', { name: 'X' }, { primaryKeys: { id: -99 } }, OK, ERR)"),
                    S("nodelete", "o.DeleteSDKObjectRecord('Author', { primaryKeys: { id: -99 } }, OK, ERR)"),
                    S("author", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, {}, OK, ERR)"),
                    S("pkchange", "o.UpdateSDKObjectRecord('Author', { id: 5 }, { primaryKeys: { id: R.author.id } }, OK, ERR)"),
                    S("nomarkkey", "o.MarkForUploadSDKObject('Author', {}, OK, ERR)"),
                    S("noclearkey", "o.ClearOfflineDataOfSDKObject('Author', { primaryKeys: { id: -99 } }, OK, ERR)"));
                // The expected codes are: missing name 2308, unknown column shoe 2310, authorId
                // with no parent 2302, update or delete of a missing key 2301, changing a primary
                // key 2303, marking for upload without primaryKeys 2305, and clearing an unknown
                // key 2316.
                Assert.Equal(2308, ErrCode(output, "nonull"));
                Assert.Equal(2310, ErrCode(output, "unknown"));
                Assert.Equal(2302, ErrCode(output, "noparent"));
                Assert.Equal(2301, ErrCode(output, "nomatch"));
                Assert.Equal(2301, ErrCode(output, "nodelete"));
                Assert.Equal(2303, ErrCode(output, "pkchange"));
                Assert.Equal(2305, ErrCode(output, "nomarkkey"));
                Assert.Equal(2316, ErrCode(output, "noclearkey"));
            }
        }

        [Fact]
        public void RollbackRestoresTheApplicationAnObjectAndAnObjectService()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("a1", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, {}, OK, ERR)"),
                    S("appback", "OfflineObjectsFFI.SyncRollback(OK, ERR)"),
                    S("afterapp", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"),
                    S("a2", "o.CreateSDKObjectRecord('Author', { name: 'Bo' }, {}, OK, ERR)"),
                    S("a3", "o.CreateSDKObjectRecord('Author', { name: 'Cy' }, {}, OK, ERR)"),
                    S("objback", "o.RollbackSDKObject('Author', { id: R.a2.id }, OK, ERR)"),
                    S("afterobj", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"),
                    S("down", "o.SyncSDKObject('Author', { syncType: 'downloadOnly' }, OK, ERR)"),
                    S("upd", "o.UpdateSDKObjectRecord('Author', { name: 'Zed' }, { primaryKeys: { id: 1 } }, OK, ERR)"),
                    S("del", "o.DeleteSDKObjectRecord('Author', { primaryKeys: { id: 2 } }, OK, ERR)"),
                    S("svcback", "s.RollbackSDKObjectService('Library', OK, ERR)"),
                    S("aftersvc", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"),
                    S("nothing", "o.RollbackSDKObject('Author', { id: R.a2.id }, OK, ERR)"));
                Assert.True(Ok(output, "appback").GetBoolean());
                Assert.Equal(0, Ok(output, "afterapp").GetArrayLength());
                Assert.True(Ok(output, "objback").GetBoolean());
                Assert.Equal(new[] { "Cy" }, Names(Ok(output, "afterobj"), "name"));
                Assert.True(Ok(output, "svcback").GetBoolean());
                Assert.Equal(new[] { "Ada Lovelace", "Alan Turing" }, Names(Ok(output, "aftersvc"), "name").OrderBy(x => x).ToArray());
                // Nothing is left to undo for a2, so this rollback fails with 2471.
                Assert.Equal(2471, ErrCode(output, "nothing"));
            }
        }

        [Fact]
        public void DeferredRecordsAreMarkedForUploadAndPendingRecordsListed()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("kept", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, { markForUpload: false }, OK, ERR)"),
                    S("sent", "o.CreateSDKObjectRecord('Author', { name: 'Bo' }, {}, OK, ERR)"),
                    S("deferred", "o.GetSDKObjectUploadDeferredRecordKeys('Author', OK, ERR)"),
                    S("mark", "o.MarkForUploadSDKObject('Author', { primaryKeys: { id: R.kept.id } }, OK, ERR)"),
                    S("deferred2", "o.GetSDKObjectUploadDeferredRecordKeys('Author', OK, ERR)"),
                    S("pending", "o.GetPendingRecordsForUpload('Author', {}, OK, ERR)"));
                // Ids are turned into strings because Names yields strings.
                string kept = Ok(output, "kept").GetProperty("id").ToString(), sent = Ok(output, "sent").GetProperty("id").ToString();
                Assert.Equal(new[] { kept }, Names(Ok(output, "deferred"), "id"));
                Assert.True(Ok(output, "mark").GetBoolean());
                Assert.Equal(0, Ok(output, "deferred2").GetArrayLength());
                // Repeated ids are removed before the pending list is compared in creation order.
                Assert.Equal(new[] { kept, sent }, Names(Ok(output, "pending").GetProperty("pendingSyncRecords"), "id").Distinct().ToArray());
            }
        }

        [Fact]
        public void ExecuteSelectQueryRunsSelectsAndRefusesOtherSql()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("create", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, {}, OK, ERR)"),
                    S("select", "OfflineObjectsFFI.ExecuteSelectQuery('select id, name from Author', OK, ERR)"),
                    S("drop", "OfflineObjectsFFI.ExecuteSelectQuery('drop table Author', OK, ERR)"),
                    S("replace", "OfflineObjectsFFI.ExecuteSelectQuery(\"replace into Author(id, name) values (99, 'Zed')\", OK, ERR)"),
                    S("quoted", "OfflineObjectsFFI.ExecuteSelectQuery(\"with x as (select '\\\"') delete from Author where '\\\"' = '\\\"'\", OK, ERR)"),
                    S("after", "OfflineObjectsFFI.ExecuteSelectQuery('select count(*) as n from Author', OK, ERR)"));
                Assert.Equal(new[] { "Ann" }, Names(Ok(output, "select"), "name"));
                Assert.Equal(2315, ErrCode(output, "drop"));
                Assert.Equal(2315, ErrCode(output, "replace"));
                Assert.Equal(2315, ErrCode(output, "quoted"));
                // A count of 1 shows that none of the refused statements changed Author.
                Assert.Equal("1", Ok(output, "after")[0].GetProperty("n").ToString());
            }
        }

        [Fact]
        public void ClearOfflineDataOfAnObjectAndOfAnObjectService()
        {
            using (var server = new StubServer())
            {
                string output = Run(server, NewDb(), "",
                    Setup(),
                    S("a", "o.CreateSDKObjectRecord('Author', { name: 'Ann' }, {}, OK, ERR)"),
                    S("b", "o.CreateSDKObjectRecord('Book', { id: 1, authorId: R.a.id, title: 'T' }, {}, OK, ERR)"),
                    S("clearobj", "o.ClearOfflineDataOfSDKObject('Book', {}, OK, ERR)"),
                    S("books", "OfflineObjectsFFI.ExecuteSelectQuery('select (select count(*) from Book) + (select count(*) from Book_HISTORY) as n', OK, ERR)"),
                    S("authors", "o.ReadSDKObjectRecord('Author', {}, OK, ERR)"),
                    S("clearsvc", "s.ClearOfflineDataOfSDKObjectService('Library', {}, OK, ERR)"),
                    S("all", "OfflineObjectsFFI.ExecuteSelectQuery('select (select count(*) from Author) + (select count(*) from Author_HISTORY) + (select count(*) from Author_ORIGINAL) as n', OK, ERR)"));
                Assert.True(Ok(output, "clearobj").GetBoolean());
                Assert.Equal("0", Ok(output, "books")[0].GetProperty("n").ToString());
                Assert.Equal(1, Ok(output, "authors").GetArrayLength());
                Assert.True(Ok(output, "clearsvc").GetBoolean());
                Assert.Equal("0", Ok(output, "all")[0].GetProperty("n").ToString());
            }
        }

        [Fact]
        public void TokenReportingParamsCookieGlobalParamsAndIntegrityReachTheServer()
        {
            using (var server = new StubServer())
            {
                // The prelude sets the token, reporting params, a cookie, global header params
                // (one of them removed again), a query param and an integrity check, all before
                // the setup.
                string output = Run(server, NewDb(),
                    "OfflineObjectsFFI.SetToken('tok-1');\n" +
                    "OfflineObjectsFFI.SetReportingParams('{\"rp\":1}');\n" +
                    "OfflineObjectsFFI.SetCookie('" + server.BaseUrl + "/', 'session=abc; Path=/');\n" +
                    "GlobalRequestParamsFFI.SetGlobalRequestParam('X-Kept', 'k', 'headers');\n" +
                    "GlobalRequestParamsFFI.SetGlobalRequestParam('X-Removed', 'r', 'headers');\n" +
                    "GlobalRequestParamsFFI.RemoveGlobalRequestParam('X-Removed', 'headers');\n" +
                    "GlobalRequestParamsFFI.SetGlobalRequestParam('qp', 'v', 'queryparams');\n" +
                    "HttpIntegrityFFI.SetIntegrityCheck({ algo: 'SHA256', salt: 'pepper', headerName: 'X-Check', validateResp: false });\n",
                    Setup(),
                    S("reset", "GlobalRequestParamsFFI.ResetGlobalRequestParams(); HttpIntegrityFFI.RemoveIntegrityCheck(); OfflineObjectsFFI.SyncReset(services, opts, OK, ERR)"));
                Assert.Equal(0, Ok(output, "setup").GetProperty("status").GetInt32());
                var metadata = server.Requests().Where(r => r.Path == "/metadata/Library").ToList();
                Assert.Equal(2, metadata.Count);
                StubRequest first = metadata[0], second = metadata[1];
                Assert.Equal("tok-1", first.Headers["X-Mivetia-Authorization"]);
                Assert.Equal("{\"rp\":1}", first.Headers["X-Mivetia-ReportingParams"]);
                Assert.Equal("abc", first.Cookies["session"]);
                Assert.Equal("k", first.Headers["X-Kept"]);
                Assert.False(first.Headers.ContainsKey("X-Removed"));
                Assert.Equal("v", first.QueryParams["qp"]);
                // The integrity header is 8 to 16 uppercase letters or digits, a semicolon, then
                // 64 uppercase hex digits, the length of a SHA-256 digest in hex.
                Assert.Matches("^[0-9A-Z]{8,16};[0-9A-F]{64}$", first.Headers["X-Check"]);
                Assert.False(second.Headers.ContainsKey("X-Kept"));
                Assert.False(second.QueryParams.ContainsKey("qp"));
                Assert.False(second.Headers.ContainsKey("X-Check"));
            }
        }
    }
}
