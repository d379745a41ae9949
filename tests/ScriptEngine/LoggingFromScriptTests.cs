/*
 * A single script sets up two persistors, type 1 and type 4, with type 4 pointed at the stub
 * server's log URL. It then logs one uniquely tagged message and flushes. The test checks that
 * this message reached the console output, the log server and a log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Sdk.Tests
{
    public class LoggingFromScriptTests
    {
        [Fact]
        public void ScriptLogsReachFileConsoleAndLogServer()
        {
            using (StubServer server = new StubServer())
            {
                // The GUID makes the message unique, so a match cannot come from earlier runs or
                // from other loggers.
                string message = "script log " + Guid.NewGuid().ToString("N");
                // Passing until keeps the input open until the console shows the message, so the
                // run does not end before logging.
                string output = ScriptRunner.Run(@"
LordevelJSFacade.SetConfig({
    appInfo: { appID: 'scriptapp' },
    accumulatorConfig: { bytesLimit: 1, statementsLimit: 1 },
    persistors: [
        { type: 1, properties: { maxFileSize: 100000, maxNumberOfLogFiles: 5 } },
        { type: 4, properties: { URL: '" + server.LogUrl + @"' } }
    ]
});
LordevelJSFacade.SetLogLevel(1);
LordevelJSFacade.ActivatePersistors(7);
var log = new LordevelJSFacade('app');
log.LogInfo({ message: '" + message + @"' });
LordevelJSFacade.Flush();
", until: message);

                Assert.Contains(message, output);
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxsaRix");
                // Each is noted when first seen: other loggers on this machine share the folder and
                // may rotate the file away later.
                bool toServer = false, toFile = false;
                Stopwatch watch = Stopwatch.StartNew();
                // The server and file writes may lag behind the console, so the test polls every
                // 20 ms for up to 10 seconds and stops once both are seen.
                while (watch.ElapsedMilliseconds < 10000 && !(toServer && toFile))
                {
                    toServer = toServer || server.LogText().Contains(message);
                    toFile = toFile || Directory.GetFiles(folder).Any(f => StubServer.ReadShared(f).Contains(message));
                    Thread.Sleep(20);
                }
                Assert.True(toServer, "the log server got no statement");
                Assert.True(toFile, "no log file got the statement");
            }
        }
    }
}
