/*
 * Runs binary-data scripts through ScriptRunner against a StubServer, then checks what the scripts
 * printed, the requests the stub recorded, the files under the blob folder and the rows left in
 * the test's SQLite database. The constructor builds the database and seeds its id sequence, so
 * the blob ids a test will see can be computed from firstBlobId. Script puts db, cfg, fail and
 * waitForBytes ahead of every body, so scripts can use them freely. Dispose removes the blob files
 * in a window of ids around firstBlobId and the temporary folder. Helpers read server files,
 * recorded Range headers and table rows, so each test compares its outcome directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BinaryDataManager.Constants;
using Xunit;

namespace Sdk.Tests
{
    /// <summary>
    /// Binary downloads and on-demand binary jobs, run from scripts through the start against the
    /// stub server. Each test has its own app database (the blob-store table and a Book table with
    /// blobref_cover) whose blob ids start at a fresh number, so downloaded files never collide.
    /// </summary>
    public class BinaryDataTests : IDisposable
    {
        /// <summary>
        /// Every script built by Script gets this callback, so a test that expects no unexpected
        /// failure can assert that "fail callback " never appears in the output.
        /// </summary>
        const string Fail = "function fail(e) { Debug.writeln('fail callback ' + JSON.stringify(e)); }\n";

        readonly string folder;
        readonly string db;
        readonly long firstBlobId;

        public BinaryDataTests()
        {
            // A fresh GUID folder per test instance keeps the databases of tests that run in
            // parallel apart, and Dispose removes the whole folder.
            folder = Path.Combine(Path.GetTempPath(), "binarydata-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            db = Path.Combine(folder, "app.db");
            // Random().Next(1, 1000000) gives 1 to 999999, so the start runs from 1000010 to
            // 10999990 in steps of 10; for example a draw of 7 gives 1000070. The 10L makes the
            // product a long.
            firstBlobId = 1000000 + new Random().Next(1, 1000000) * 10L;
            // Creates the blob-store table from the SQL file in the repository, so the schema
            // under test matches what the library ships with.
            Execute(File.ReadAllText(Path.Combine(StubServer.RepositoryRoot(), "BinaryDataManager", "konysyncBLOBSTOREMANAGER.sql")));
            Execute("CREATE TABLE Book (id INTEGER PRIMARY KEY, title TEXT, blobref_cover TEXT)");
            // SQLite gives the next AUTOINCREMENT row the stored seq plus one, so seeding
            // firstBlobId - 1 makes the first blob row created in this test get the id
            // firstBlobId. The next rows get firstBlobId + 1, + 2, and so on.
            Execute("INSERT INTO sqlite_sequence (name, seq) VALUES ('konysyncBLOBSTOREMANAGER', ?)", (firstBlobId - 1).ToString());
            // Books 1 to 3 start with no blob reference; ServerFile expects the stub to hold the
            // matching server content.
            Execute("INSERT INTO Book (id, title) VALUES (1, 'One'), (2, 'Two'), (3, 'Three')");
        }

        public void Dispose()
        {
            // Covers ids from firstBlobId - 5, the hand-made paused blob of
            // ErrorsOfDownloadsReachTheErrorCallback, through firstBlobId + 9. The directory check
            // comes first because File.Delete throws when the folder is missing, which happens
            // when no test ever created it.
            for (long id = firstBlobId - 5; id < firstBlobId + 10 && Directory.Exists(BinaryConstants.PARENT_DIRECTORY_PATH); id++)
            {
                File.Delete(FileOf(id));
            }
            // The recursive delete also removes files a test wrote into the folder, such as
            // cover.png.
            Directory.Delete(folder, true);
        }

        string FileOf(long blobId)
        {
            // Downloaded blobs are stored under their blob id alone, with no extension, in the
            // shared parent directory; tests compare this path with FilePath in callbacks and with
            // the localPath column.
            return Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, blobId.ToString());
        }

        void Execute(string sql, params string[] values)
        {
            // Each call opens and closes its own connection, so every statement is committed
            // before the script opens the same database.
            using (var connection = new SQLitePCL.SQLiteConnection(db))
            using (var statement = connection.Prepare(sql))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // SQLite parameters are numbered from 1, hence i + 1; every value is bound as
                    // a string, including ids and state constants.
                    statement.Bind(i + 1, values[i]);
                }
                statement.Step();
            }
        }

        /// <summary>The values of the named columns, row by row.</summary>
        List<object[]> Rows(string sql, params string[] columns)
        {
            var rows = new List<object[]>();
            using (var connection = new SQLitePCL.SQLiteConnection(db))
            using (var statement = connection.Prepare(sql))
            {
                // Step runs first and DataCount is read after it; a step that yields no row leaves
                // DataCount at zero and ends the loop. Called with no column names, each row
                // becomes an empty array, which is still enough to count rows.
                for (statement.Step(); statement.DataCount > 0; statement.Step())
                {
                    // Values keep the types SQLite returns, which is why integer columns are
                    // compared as long elsewhere, as in 92L.
                    rows.Add(columns.Select(c => statement[c]).ToArray());
                }
            }
            return rows;
        }

        static byte[] ServerFile(StubServer server, int id)
        {
            // The match ignores the extension, so a stored "1.png" counts for id 1; First throws
            // when the stub holds no such file.
            return File.ReadAllBytes(Directory.GetFiles(Path.Combine(server.DataFolder, "binary", "Library", "Book")).First(f => Path.GetFileNameWithoutExtension(f) == id.ToString()));
        }

        static void WriteServerFile(string dataFolder, int id, int size)
        {
            byte[] bytes = new byte[size];
            // Seeding Random with the id makes the content repeatable per record; 40000 bytes at a
            // chunk size of 100 means 400 range requests, the number the bounds in the tests are
            // based on.
            new Random(id).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(dataFolder, "binary", "Library", "Book", id.ToString()), bytes);
        }

        string Script(StubServer server, string body, int chunkSize = 30)
        {
            // ChunkSize is the length of each Range request. ClearBinaryDataManagerState runs
            // before the body so the script starts without tasks kept from earlier scripts.
            return "var db = " + Quote(db) + ";\n" +
                "var cfg = { DownloadURL: " + Quote(server.BinaryUrl) + ", ScopeName: 'Library', ChunkSize: " + chunkSize +
                ", ClientID: 'c1', SessionID: 's1', 'X-Mivetia-Authorization': 'token1', Headers: { 'X-Test': 'yes' } };\n" +
                "BinaryDataFFI.ClearBinaryDataManagerState();\n" + Fail +
                // Waits (holding the script, at most 10 s) until the download has written its first bytes.
                "function waitForBytes(blobId) { var end = Date.now() + 10000; while (Date.now() < end) { try { if (BlobStoreUtil.GetBase64FromFile(" + Quote(BinaryConstants.PARENT_DIRECTORY_PATH + "/") + " + blobId).length > 0) return; } catch (e) { } } }\n" +
                body;
        }

        static string Quote(string text)
        {
            // Backslashes are escaped before quotes; in the other order the backslash added before
            // each quote would be doubled. For example C:\a'b becomes 'C:\\a\'b'.
            return "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        static List<string> Ranges(StubServer server)
        {
            // Keeps only the GETs to the binary endpoint, in the order the stub received them, and
            // returns their Range headers.
            return server.Requests().Where(r => r.Method == "GET" && r.Path.EndsWith("/binary")).Select(r => r.Headers["Range"]).ToList();
        }

        [Fact]
        public void StartDownloadFetchesTheFileInRangeChunksAndGetBinaryDataFilePathReturnsIt()
        {
            using (var server = new StubServer())
            {
                // The runner stops once "path-result " appears, which comes after the whole chain
                // of create, download and path lookup has run.
                string output = ScriptRunner.Run(Script(server,
                    "BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 1 }, cfg, function (r) {\n" +
                    "  Debug.writeln('created-blob ' + r.BlobID);\n" +
                    "  BinaryDataFFI.StartDownload(r.BlobID, function (d) {\n" +
                    "    Debug.writeln('downloaded-file ' + d.FilePath);\n" +
                    "    BinaryDataFFI.getBinaryDataFilePath(db, 'Book', 'cover', { id: 1 }, function (p) { Debug.writeln('path-result ' + p.FilePath); }, fail);\n" +
                    "  }, fail);\n" +
                    "}, fail);\n"), until: "path-result ");

                string path = FileOf(firstBlobId);
                Assert.Contains("created-blob " + firstBlobId, output);
                Assert.Contains("path-result " + path, output);
                Assert.Equal(ServerFile(server, 1), File.ReadAllBytes(path));
                // The server file is 92 bytes (see the size column below) and ranges are
                // inclusive, so a chunk size of 30 gives three full chunks and a last one of only
                // the 2 remaining bytes, 90-91.
                Assert.Equal(new[] { "bytes=0-29", "bytes=30-59", "bytes=60-89", "bytes=90-91" }, Ranges(server));
                StubRequest first = server.Requests().First(r => r.Method == "GET");
                // The authorization entry and the Headers object of cfg both travel as HTTP
                // headers, while ClientID goes into the query string as clientid.
                Assert.Equal("token1", first.Headers["X-Mivetia-Authorization"]);
                Assert.Equal("yes", first.Headers["X-Test"]);
                Assert.Equal("c1", first.QueryParams["clientid"]);
                // Single also proves that exactly one blob row was made for the task.
                object[] row = Rows("SELECT state, size, localPath FROM konysyncBLOBSTOREMANAGER", "state", "size", "localPath").Single();
                Assert.Equal(new object[] { (long)BinaryConstants.FILE_AVAILABLE, 92L, path }, row);
            }
        }

        [Fact]
        public void ResumeDownloadGoesOnFromTheBytesOnDiskAfterPauseDownload()
        {
            using (var server = new StubServer(data => WriteServerFile(data, 2, 40000)))
            {
                // waitForBytes holds the script until bytes reach the disk, so the pause lands in
                // the middle of the 400-chunk download rather than before it starts or after it
                // ends.
                string output = ScriptRunner.Run(Script(server,
                    "BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 2 }, cfg, function (r) {\n" +
                    "  BinaryDataFFI.StartDownload(r.BlobID, function (d) { Debug.writeln('complete-before-resume'); }, fail);\n" +
                    "  waitForBytes(r.BlobID);\n" +
                    "  BinaryDataFFI.PauseDownload(r.BlobID, function (p) {\n" +
                    "    Debug.writeln('paused-blob ' + p.BlobID);\n" +
                    "    BinaryDataFFI.ResumeDownload(r.BlobID, function (d) { Debug.writeln('resumed-file ' + d.FilePath); }, fail);\n" +
                    "  }, fail);\n" +
                    "}, fail);\n", 100), until: "resumed-file ", timeoutMs: 30000);

                Assert.Contains("paused-blob " + firstBlobId, output);
                Assert.Contains("resumed-file " + FileOf(firstBlobId), output);
                // The success callback of the paused run is never called; only ResumeDownload's
                // callback reports the finished file.
                Assert.DoesNotContain("complete-before-resume", output);
                Assert.Equal(ServerFile(server, 2), File.ReadAllBytes(FileOf(firstBlobId)));
                // Only the first request starts at 0; the resumed run asks from the bytes on disk.
                List<string> ranges = Ranges(server);
                // Exactly one Range starting at 0 shows that the resumed run did not start over.
                Assert.Single(ranges, r => r.StartsWith("bytes=0-"));
                // Allows at most four requests beyond the 400 chunks, so both runs together fetch
                // the file only about once.
                Assert.True(ranges.Count < 400 + 5, string.Join(",", ranges));
            }
        }

        [Fact]
        public void CancelDownloadDeletesThePartialFileAndTheBlobRowButKeepsTheRecord()
        {
            // Book 1 is cancelled when created, book 2 while running, book 3 when paused.
            using (var server = new StubServer(data => { WriteServerFile(data, 2, 40000); WriteServerFile(data, 3, 40000); }))
            {
                // Each step is chained into the previous cancel's callback, so the three tasks are
                // created in order and get blob ids firstBlobId, firstBlobId + 1 and firstBlobId +
                // 2.
                string output = ScriptRunner.Run(Script(server,
                    "function cancel(blobId, label, next) { BinaryDataFFI.CancelDownload(blobId, function (c) { Debug.writeln(label + ' ' + JSON.stringify(c)); next(); }, fail); }\n" +
                    "function download(id, next) { BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: id }, cfg, function (r) {\n" +
                    "  BinaryDataFFI.StartDownload(r.BlobID, function (d) { Debug.writeln('download-complete'); }, fail);\n" +
                    "  waitForBytes(r.BlobID);\n" +
                    "  next(r.BlobID);\n" +
                    "}, fail); }\n" +
                    "BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 1 }, cfg, function (r) { cancel(r.BlobID, 'cancel-created', function () {\n" +
                    "  download(2, function (b) { cancel(b, 'cancel-running', function () {\n" +
                    "    download(3, function (b) { BinaryDataFFI.PauseDownload(b, function (p) { cancel(b, 'cancel-paused', function () { }); }, fail); });\n" +
                    "  }); });\n" +
                    "}); }, fail);\n", 100), until: "cancel-paused ", timeoutMs: 30000);

                // CancelDownload answers with an empty object for a created, a running and a
                // paused task alike.
                Assert.Contains("cancel-created {}", output);
                Assert.Contains("cancel-running {}", output);
                Assert.Contains("cancel-paused {}", output);
                Assert.DoesNotContain("download-complete", output);
                // The ids follow the creation order of books 1, 2 and 3; no partial file is left
                // for any of them.
                Assert.All(new[] { 0, 1, 2 }, i => Assert.False(File.Exists(FileOf(firstBlobId + i))));
                // Rows is given no columns here, so only the number of rows matters, and none
                // remain.
                Assert.Empty(Rows("SELECT * FROM konysyncBLOBSTOREMANAGER"));
                // The Book rows are kept, and each blob reference reads as the text "NULL".
                Assert.Equal(new[] { "NULL", "NULL", "NULL" }, Rows("SELECT blobref_cover FROM Book", "blobref_cover").Select(r => r[0]));
            }
        }

        [Fact]
        public void DeleteBinaryObjectMarksTheBlobDeletedAndDeletesItsFile()
        {
            string file = Path.Combine(folder, "cover.png");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            Execute("INSERT INTO konysyncBLOBSTOREMANAGER (tableName, columnName, state, size, localPath) VALUES ('Book', 'cover', ?, 3, ?)", BinaryConstants.FILE_AVAILABLE.ToString(), file);
            Execute("UPDATE Book SET blobref_cover = ? WHERE id = 1", firstBlobId.ToString());
            using (var server = new StubServer())
            {
                // Book 1 has a file on disk, so it is deleted; book 3 has none. The runner stops
                // at the second result, which carries the id firstBlobId + 1.
                string output = ScriptRunner.Run(Script(server,
                    "BinaryDataFFI.DeleteBinaryObject(db, 'Book', 'cover', { id: 1 }, { shouldDeleteBeforeSyncSession: true }, function (r) { Debug.writeln('delete-result ' + JSON.stringify(r)); }, fail);\n" +
                    // Without a binary yet, the delete is recorded in a new blob row.
                    "BinaryDataFFI.DeleteBinaryObject(db, 'Book', 'cover', { id: 3 }, {}, function (r) { Debug.writeln('delete-result ' + JSON.stringify(r)); }, fail);\n"), until: "delete-result {\"BlobID\":\"" + (firstBlobId + 1));

                // The result reports its flags as the strings "True" and "False", not as booleans.
                Assert.Contains("delete-result {\"BlobID\":\"" + firstBlobId + "\",\"IsFileDeleted\":\"True\",\"IsBinaryRecordMarkedForDelete\":\"True\"}", output);
                Assert.Contains("delete-result {\"BlobID\":\"" + (firstBlobId + 1) + "\",\"IsFileDeleted\":\"False\",\"IsBinaryRecordMarkedForDelete\":\"True\"}", output);
                Assert.False(File.Exists(file));
                // Both rows, the existing one and the one just created, end up in DELETE_ACCEPTED.
                Assert.Equal(new[] { (long)BinaryConstants.DELETE_ACCEPTED, (long)BinaryConstants.DELETE_ACCEPTED },
                    Rows("SELECT state FROM konysyncBLOBSTOREMANAGER ORDER BY id", "state").Select(r => (long)r[0]));
                // The Book row now points at the blob row that records the delete.
                Assert.Equal((firstBlobId + 1).ToString(), Rows("SELECT blobref_cover FROM Book WHERE id = 3", "blobref_cover").Single()[0]);
            }
        }

        [Fact]
        public void ClearBinaryDataManagerStateForgetsTasksAndStopsRunningDownloads()
        {
            using (var server = new StubServer(data => WriteServerFile(data, 2, 40000)))
            {
                // Clearing the state after the first bytes arrive forgets the task, so the second
                // StartDownload fails with CODE_DOWNLOAD_TASK_NOT_CREATED and the runner stops at
                // that fail callback.
                string output = ScriptRunner.Run(Script(server,
                    "BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 2 }, cfg, function (r) {\n" +
                    "  BinaryDataFFI.StartDownload(r.BlobID, function (d) { Debug.writeln('download-complete'); }, fail);\n" +
                    "  waitForBytes(r.BlobID);\n" +
                    "  BinaryDataFFI.ClearBinaryDataManagerState();\n" +
                    "  BinaryDataFFI.StartDownload(r.BlobID, function (d) { Debug.writeln('restarted'); }, fail);\n" +
                    "}, fail);\n", 100), until: "fail callback ", timeoutMs: 30000);

                Assert.Contains("fail callback {\"errorCode\":" + BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, output);
                int requests = Ranges(server).Count;
                // The request count must stay the same over 300 ms, which shows the first download
                // really stopped instead of running on in the background.
                System.Threading.Thread.Sleep(300);
                Assert.Equal(requests, Ranges(server).Count);
                // Fewer than the 400 chunks of the file shows the download stopped before it
                // finished.
                Assert.True(requests < 400, requests.ToString());
                Assert.DoesNotContain("download-complete", output);
            }
        }

        [Fact]
        public void ErrorsOfDownloadsReachTheErrorCallback()
        {
            using (var server = new StubServer())
            {
                // Record 3 has no content on the server; record 9 does not exist; nothing listens
                // on port 1; record 1 was paused with the whole file on disk, so its range starts
                // past the end; record 4's config has no DownloadURL.
                Directory.CreateDirectory(BinaryConstants.PARENT_DIRECTORY_PATH);
                // A full 92-byte file under an id below firstBlobId keeps this blob clear of the
                // ids the seeded sequence hands out.
                File.WriteAllBytes(FileOf(firstBlobId - 5), new byte[92]);
                // The state DOWNLOAD_PAUSED with the size 92 makes the next StartDownload for book
                // 1 resume from byte 92.
                Execute("INSERT INTO konysyncBLOBSTOREMANAGER (id, tableName, columnName, state, size, localPath) VALUES (?, 'Book', 'cover', ?, 92, ?)", (firstBlobId - 5).ToString(), BinaryConstants.DOWNLOAD_PAUSED.ToString(), FileOf(firstBlobId - 5));
                Execute("UPDATE Book SET blobref_cover = ? WHERE id = 1", (firstBlobId - 5).ToString());
                Execute("INSERT INTO Book (id, title) VALUES (4, 'Four')");
                // The first four calls fail at once and do not depend on each other. The downloads
                // are chained so each error arrives before the next task is created, and "no url"
                // comes last, which the runner waits for.
                string output = ScriptRunner.Run(Script(server,
                    "function report(label) { return function (e) { Debug.writeln('error-of ' + label + ' ' + e.errorCode); }; }\n" +
                    "BinaryDataFFI.StartDownload('123', fail, report('unknown task'));\n" +
                    "BinaryDataFFI.PauseDownload('123', fail, report('pause unknown'));\n" +
                    "BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 9 }, cfg, fail, report('no record'));\n" +
                    "BinaryDataFFI.getBinaryDataFilePath(db, 'Book', 'cover', { id: 2 }, fail, report('not downloaded'));\n" +
                    "var offline = { DownloadURL: 'http://127.0.0.1:1/', ScopeName: 'Library' };\n" +
                    "BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 3 }, cfg, function (r) {\n" +
                    "  BinaryDataFFI.StartDownload(r.BlobID, fail, function (e) {\n" +
                    "    report('server error')(e);\n" +
                    "    BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 2 }, offline, function (r2) {\n" +
                    "      BinaryDataFFI.StartDownload(r2.BlobID, fail, function (e2) {\n" +
                    "        report('no server')(e2);\n" +
                    "        BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 1 }, cfg, function (r3) {\n" +
                    "          BinaryDataFFI.StartDownload(r3.BlobID, fail, function (e3) {\n" +
                    "            report('range past the end')(e3);\n" +
                    "            BinaryDataFFI.CreateTask(db, 'Book', 'cover', { id: 4 }, { ScopeName: 'Library' }, function (r4) { BinaryDataFFI.StartDownload(r4.BlobID, fail, report('no url')); }, fail);\n" +
                    "          });\n" +
                    "        }, fail);\n" +
                    "      });\n" +
                    "    }, fail);\n" +
                    "  });\n" +
                    "}, fail);\n"), until: "error-of no url", timeoutMs: 20000);

                Assert.Contains("error-of unknown task " + BinaryErrorConstants.CODE_DOWNLOAD_TASK_NOT_CREATED, output);
                Assert.Contains("error-of pause unknown " + BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, output);
                Assert.Contains("error-of no record " + BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST, output);
                Assert.Contains("error-of not downloaded " + BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION, output);
                Assert.Contains("error-of server error " + BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED, output);
                Assert.Contains("error-of no server " + BinaryErrorConstants.CODE_FAILED_TO_CONNECT_TO_SERVER, output);
                Assert.Contains("error-of range past the end " + BinaryErrorConstants.CODE_HTTP_REQUEST_FAILED, output);
                Assert.Contains("error-of no url " + BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED, output);
                // With all 92 bytes on disk the resumed range starts past the end, bytes=92-91,
                // and that is the last binary request sent.
                Assert.Equal("bytes=92-91", Ranges(server).Last());
                Assert.DoesNotContain("fail callback ", output);
                // Four rows in DOWNLOAD_FAILED for books 3, 2, 1 and 4 show that book 1 reused its
                // seeded row and that book 9 created none.
                Assert.Equal(new long[] { BinaryConstants.DOWNLOAD_FAILED, BinaryConstants.DOWNLOAD_FAILED, BinaryConstants.DOWNLOAD_FAILED, BinaryConstants.DOWNLOAD_FAILED },
                    Rows("SELECT state FROM konysyncBLOBSTOREMANAGER ORDER BY id", "state").Select(r => (long)r[0]));
            }
        }

        [Fact]
        public void OnDemandJobsArePreparedFetchedAndPostedWithTheFileContent()
        {
            // A unique file name keeps parallel runs apart; the finally block deletes it from the
            // shared blob folder.
            string upload = "upload-" + Guid.NewGuid().ToString("N") + ".bin";
            using (var server = new StubServer())
            {
                try
                {
                    string jobUrl = Quote(server.BinaryJobUrl("Book"));
                    // This script does not go through Script, so it has no db, cfg or fail; the
                    // jobs carry their own URLs and parameters.
                    string output = ScriptRunner.Run(
                        "var up = BlobStoreUtil.SaveBase64File('" + upload + "', 'aGVsbG8gdXBsb2Fk');\n" +
                        "var jobs = [], prepared = 0;\n" +
                        // The second prepare asks for jobs again; an empty batch asks to prepare again.
                        "function prepare() { prepared++; Debug.writeln('prepare-call ' + prepared); if (prepared == 2) PollingUtility.notifyToProcessJobs(); }\n" +
                        "function getJobs() { var j = jobs; jobs = []; Debug.writeln('jobs-batch ' + j.length); if (j.length == 0) PollingUtility.notifyToPrepareJobs(); return j; }\n" +
                        "DownloadUtil.BinaryThreadInit(prepare, getJobs, function (r) { Debug.writeln('job ok ' + r.blobid + ' ' + r.statusCode); }, function (r) { Debug.writeln('job error ' + r.blobid + ' ' + r.errorResponse); });\n" +
                        "jobs.push({ requestState: '74', requestType: false, url: " + jobUrl + ", blobid: '11', blobname: 'cover', networktimeout: 5000,\n" +
                        "  httpheaders: { 'X-Job': 'yes' }, params: { uploadrequest: { d: { syncobjects: [ { id: 2, filePath: up } ] } } } });\n" +
                        "jobs.push({ requestState: '74', requestType: false, url: " + jobUrl + ", blobid: '12', blobname: 'cover',\n" +
                        "  params: { uploadrequest: { d: { syncobjects: [ { id: '3' } ] } } } });\n" +
                        "jobs.push({ requestState: '202', requestType: false, url: " + jobUrl + ", blobid: '13', blobname: 'cover',\n" +
                        "  params: { uploadrequest: { d: { syncobjects: [ { id: '1' } ] } } } });\n" +
                        // The server refuses a job for an object it does not know.
                        "jobs.push({ requestState: '202', requestType: false, url: " + Quote(server.BinaryJobUrl("Shelf")) + ", blobid: '14', blobname: 'cover',\n" +
                        "  params: { uploadrequest: { d: { syncobjects: [ { id: '1' } ] } } } });\n" +
                        // A job without a URL is skipped; one without a request state is still sent.
                        "jobs.push({ requestState: '202', requestType: false, blobid: '10', blobname: 'cover' });\n" +
                        "jobs.push({ requestType: false, url: " + jobUrl + ", blobid: '15', blobname: 'cover', params: {} });\n" +
                        "PollingUtility.notifyToProcessJobs();\n",
                        until: "prepare-call 3", timeoutMs: 20000);

                    Assert.Contains("prepare-call 1", output);
                    Assert.Contains("jobs-batch 6", output);
                    // The job with no URL produces neither callback.
                    Assert.DoesNotContain("job ok 10", output);
                    Assert.DoesNotContain("job error 10", output);
                    // The job with no request state is sent and reported through the error
                    // callback.
                    Assert.Contains("job error 15", output);
                    Assert.Contains("jobs-batch 0", output);
                    Assert.Contains("prepare-call 3", output);
                    // The missing filePath is reported to the error callback as a JSON message
                    // instead of a request.
                    Assert.Contains("job error 12 {\"errorMessage\":\"filePath param Not send in the upload request\"}", output);
                    Assert.Contains("job ok 11 200", output);
                    Assert.Contains("job ok 13 200", output);
                    // The stub's own error body for the unknown object is passed through unchanged
                    // as errorResponse.
                    Assert.Contains("job error 14 {\"d\":{\"error\":true,\"mfcode\":\"404\",\"msg\":\"Unknown object Shelf\"}}", output);
                    string books = Path.Combine(server.DataFolder, "binary", "Library", "Book");
                    // The uploaded content of job 11 is stored on the stub under record id 2, the
                    // id in its syncobjects.
                    Assert.Equal("hello upload", File.ReadAllText(Path.Combine(books, "2")));
                    // Job 13 succeeds but stores no file for record 1.
                    Assert.False(File.Exists(Path.Combine(books, "1.png")));
                    StubRequest post = server.Requests().First(r => r.Method == "POST");
                    // The test expects the first POST to be job 11's, with its httpheaders sent as
                    // HTTP headers.
                    Assert.Equal("yes", post.Headers["X-Job"]);
                }
                finally
                {
                    File.Delete(Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, upload));
                }
            }
        }

        [Fact]
        public void BlobStoreUtilSavesDecodesAndDeletesBlobFiles()
        {
            // A GUID suffix keeps the files of this test apart in the shared blob folder and lets
            // the cleanup below find them by prefix.
            string name = "blob-" + Guid.NewGuid().ToString("N");
            try
            {
                // A saved blob holds the decoded bytes; DecodeBase64File writes them again as
                // <name>_binary and returns that name within the blob folder.
                string output = ScriptRunner.Run(
                    "var saved = BlobStoreUtil.SaveBase64File('" + name + "', 'AAECAwQ=');\n" +
                    "Debug.writeln('read-base64 ' + BlobStoreUtil.GetBase64FromFile(saved));\n" +
                    "Debug.writeln('decoded-name ' + BlobStoreUtil.DecodeBase64File(saved));\n" +
                    "Debug.writeln('decoded-again ' + BlobStoreUtil.DecodeBase64File(saved));\n" +
                    "Debug.writeln('renamed ' + BlobStoreUtil.RenameFile(saved + '_binary', saved + '_renamed'));\n" +
                    "Debug.writeln('blob-deleted ' + BlobStoreUtil.DeleteBlobFile(saved));\n");

                string saved = Path.Combine(BinaryConstants.PARENT_DIRECTORY_PATH, name);
                Assert.Contains("read-base64 AAECAwQ=", output);
                // The trailing newline makes the match exact, so the later "_binary (2)" output
                // cannot satisfy it.
                Assert.Contains("decoded-name " + name + "_binary\n", output);
                // A second decode gets a name of its own, and that name is returned.
                Assert.Contains("decoded-again " + name + "_binary (2)", output);
                // The second decoded file holds the same bytes as the first.
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, File.ReadAllBytes(saved + "_binary (2)"));
                // RenameFile works on the first "_binary" file and reports success as true.
                Assert.Contains("renamed true", output);
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, File.ReadAllBytes(saved + "_renamed"));
                Assert.Contains("blob-deleted true", output);
                // DeleteBlobFile removes only the saved file; the decoded and renamed copies are
                // left for the finally block.
                Assert.False(File.Exists(saved));
            }
            finally
            {
                // Deletes every file starting with the name, covering the "_binary (2)" and
                // "_renamed" files left behind.
                foreach (string file in Directory.GetFiles(BinaryConstants.PARENT_DIRECTORY_PATH, name + "*"))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
