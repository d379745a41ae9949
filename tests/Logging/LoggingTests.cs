/*
 * Drives the process-wide LordevelNativeFacade logger through its file, console and network
 * persisters and checks what each one writes. Persisters are chosen by bit codes, used here as 1
 * for file, 2 for console and 4 for network, so the 7 in Reset covers all three. Config, level,
 * active persisters and global request params are shared across tests, so Reset runs before and
 * after each test. Output is checked by polling with WaitUntil, with Console.Out swapped for a
 * capturing writer and network posts received by a StubServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using IxsaRix.Constants;
using IxsaRix.Core;
using IxsaRix.UserHelperClasses;
using Xunit;

namespace Sdk.Tests.Logging
{
    public class LoggingTests : IDisposable
    {
        /// <summary>
        /// The folder is under local application data, not a per-test folder. Every check therefore
        /// looks for a per-run GUID instead of expecting the files to be empty.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxsaRix");

        public LoggingTests()
        {
            Reset();
        }

        public void Dispose()
        {
            Reset();
        }

        // The logger is one per process: switch every persister off, drop what is buffered and
        // put the level back to NONE.
        private static void Reset()
        {
            LordevelNativeFacade.DeactivatePersistors(7);
            LordevelNativeFacade.Flush();
            LordevelNativeFacade.SetLogLevel(LogLevel.NONE);
            LordevelNativeFacade.ResetGlobalRequestParams();
        }

        /// <summary>
        /// Checks the condition every 20 ms until it holds or millis pass (5000 by default). It
        /// returns false on timeout, so the caller's Assert.True fails with its own message.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int millis = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(millis);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static string[] LogFiles()
        {
            // A missing folder yields no files instead of an exception.
            return Directory.Exists(LogFolder) ? Directory.GetFiles(LogFolder, "IxsaRix*.log") : new string[0];
        }

        private static string AllLogText()
        {
            // Each file is read with StubServer.ReadShared. The contents are joined with newlines,
            // so splitting into lines also works across file boundaries.
            return string.Join("\n", LogFiles().Select(StubServer.ReadShared));
        }

        /// <summary>
        /// Hands back the previous Console.Out through original so the finally blocks can restore
        /// it.
        /// </summary>
        private static CapturingWriter CaptureConsole(out TextWriter original)
        {
            original = Console.Out;
            CapturingWriter writer = new CapturingWriter();
            Console.SetOut(writer);
            return writer;
        }

        private static int Count(string text, string part)
        {
            // Regex.Escape makes the part match literally. Matches never overlap.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void LogStatementsReachARotatingLogFile()
        {
            // The GUID separates this run's lines from anything earlier runs left in the same
            // folder.
            string run = Guid.NewGuid().ToString("N");
            // Level DEBUG with only the file persister (1). Forty INFO lines are more than two
            // files of at most 1024 bytes can hold, so the first line is expected to be rotated
            // out.
            LoggerConfig config = new LoggerConfig { OverrideConfig = true, LoggerLevel = LogLevel.DEBUG, AppID = "app", AppVersion = "1.0", ActivatedPersistorList = 1 };
            config.addPersistor(new FilePersistorConfig { MaxNumberOfLogFiles = 2, MaxFileSize = 1024 });
            LordevelNativeFacade.SetConfig(config);
            LordevelNativeFacade logger = new LordevelNativeFacade("FileTest");

            // TRACE is below DEBUG, so this line must never be written.
            logger.LogTrace("trace-" + run);
            for (int i = 0; i < 40; i++)
            {
                logger.LogInfo("file-" + run + "-" + i);
            }
            LordevelNativeFacade.Flush();

            Assert.True(WaitUntil(() => AllLogText().Contains("file-" + run + "-39")), "the last statement never reached a log file");
            string text = AllLogText();
            Assert.True(LogFiles().Length <= 2, "more log files than the configured maximum");
            Assert.DoesNotContain("file-" + run + "-0\n", text);
            Assert.DoesNotContain("trace-" + run, text);
            string line = text.Split('\n').Single(l => l.EndsWith("file-" + run + "-39"));
            // Each line starts with the logger name, then the app id and version, then a UTC
            // timestamp with a two, two and four digit date and the time to the millisecond, then
            // the level. The caller's file, class and method follow later in the line.
            Assert.Matches(@"^\[FileTest\]\[app 1\.0\]\[\d\d-\d\d-\d{4} \d\d\.\d\d\.\d\d\.\d{3} UTC\]\[INFO\]", line);
            Assert.Contains("[LoggingTests.cs][Sdk.Tests.Logging.LoggingTests][LogStatementsReachARotatingLogFile][", line);
        }

        [Fact]
        public void ConsolePersisterPrintsEachStatementOnce()
        {
            string run = Guid.NewGuid().ToString("N");
            TextWriter original;
            CapturingWriter console = CaptureConsole(out original);
            try
            {
                // Console only (2), at level INFO, with StatementsLimit 1 and a date-only
                // TimeFormat. The marker logged after the warning is what the wait looks for.
                LordevelNativeFacade.SetConfig(new LoggerConfig { OverrideConfig = true, LoggerLevel = LogLevel.INFO, StatementsLimit = 1, ActivatedPersistorList = 2, TimeFormat = "yyyy/MM/dd" });
                LordevelNativeFacade logger = new LordevelNativeFacade("ConsoleTest");

                logger.LogWarning("console-" + run);
                logger.LogInfo("marker-" + run);

                Assert.True(WaitUntil(() => console.Text.Contains("marker-" + run)), "nothing reached the console");
                // After the marker has appeared, the warning must have been printed exactly once.
                Assert.Equal(1, Count(console.Text, "console-" + run));
                // With TimeFormat "yyyy/MM/dd", the timestamp is a date only, followed by " UTC".
                Assert.Matches(@"\[ConsoleTest\]\[.*\]\[\d{4}/\d\d/\d\d UTC\]", console.Text.Split('\n').Single(l => l.Contains("console-" + run)));
            }
            finally
            {
                // Reset does not touch TimeFormat, so it is set back to the default here.
                LordevelNativeFacade.SetConfig(new LoggerConfig { OverrideConfig = true, TimeFormat = LoggerConstants.DefaultTimeFormat });
                Console.SetOut(original);
            }
        }

        [Fact]
        public void LevelActivationAndOverrideDecideWhatIsPersisted()
        {
            string run = Guid.NewGuid().ToString("N");
            TextWriter original;
            CapturingWriter console = CaptureConsole(out original);
            try
            {
                // Console only (2), at level WARN.
                LordevelNativeFacade.SetConfig(new LoggerConfig { OverrideConfig = true, LoggerLevel = LogLevel.WARN, StatementsLimit = 1, ActivatedPersistorList = 2 });
                // Without overrideConfig a config changes nothing.
                LordevelNativeFacade.SetConfig(new LoggerConfig { OverrideConfig = false, LoggerLevel = LogLevel.ALL });
                // GetLogLevel returns an int, hence the cast.
                Assert.Equal((int)LogLevel.WARN, LordevelNativeFacade.GetLogLevel());
                LordevelNativeFacade logger = new LordevelNativeFacade("LevelTest");

                // INFO is below WARN and is dropped. The error that follows is logged while the
                // console persister is switched off.
                logger.LogInfo("below-" + run);
                LordevelNativeFacade.DeactivatePersistors(2);
                logger.LogError("inactive-" + run);
                // 10 sets bit 8, which names no persister: the whole code is refused, so the
                // console (bit 2) stays off.
                LordevelNativeFacade.ActivatePersistors(10);
                logger.LogError("refused-" + run);
                LordevelNativeFacade.ActivatePersistors(2);
                // Code 2 switches the console back on, and FATAL passes the WARN level, so this
                // marker is printed. All three earlier lines must be missing.
                logger.LogFatal("marker-" + run);

                Assert.True(WaitUntil(() => console.Text.Contains("marker-" + run)), "nothing reached the console");
                Assert.DoesNotContain("below-" + run, console.Text);
                Assert.DoesNotContain("inactive-" + run, console.Text);
                Assert.DoesNotContain("refused-" + run, console.Text);
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        [Fact]
        public void NetworkPersisterPostsStatementsWithClaimsTokenAndGlobalParams()
        {
            using (StubServer server = new StubServer())
            {
                string run = Guid.NewGuid().ToString("N");
                // Network persister only (4), posting to the stub server's LogUrl at level DEBUG.
                LoggerConfig config = new LoggerConfig { OverrideConfig = true, LoggerLevel = LogLevel.DEBUG, ActivatedPersistorList = 4 };
                config.addPersistor(new NetworkPersistorConfig { Url = server.LogUrl });
                LordevelNativeFacade.SetConfig(config);
                // The claims token is expected in the X-Mivetia-Authorization header. The third
                // argument sends a global param as a header or as a query parameter, and "a b"
                // checks that the space comes through intact.
                LordevelNativeFacade.SetClaimsToken("claims-" + run);
                LordevelNativeFacade.SetGlobalRequestParam("X-Test-Run", run, "headers");
                LordevelNativeFacade.SetGlobalRequestParam("device", "a b", "queryparams");
                LordevelNativeFacade logger = new LordevelNativeFacade("NetTest");

                logger.LogDebug("net-" + run);
                LordevelNativeFacade.Flush();

                Assert.True(WaitUntil(() => server.LogText().Contains("net-" + run)), "the statement was never posted");
                StubRequest request = server.Requests().Single(r => r.Path == "/logs" && r.Body.Contains("net-" + run));
                Assert.Equal("POST", request.Method);
                Assert.Equal("claims-" + run, request.Headers["X-Mivetia-Authorization"]);
                Assert.Equal(run, request.Headers["X-Test-Run"]);
                Assert.Equal("a b", request.QueryParams["device"]);
                // No AppID or AppVersion is set in this config, and the second bracket is expected
                // to be empty.
                Assert.StartsWith("[NetTest][]", request.Body);
            }
        }

        [Fact]
        public void FailedNetworkPayloadIsResentAfterTheNextSuccess()
        {
            using (StubServer server = new StubServer())
            {
                string run = Guid.NewGuid().ToString("N");
                LordevelNativeFacade.SetClaimsToken("claims-" + run);
                // The persister points at /nowhere on the stub server. The post arrives but is not
                // accepted as a log post, so the payload counts as failed. The level and persister
                // code are set one by one instead of through a full config.
                LordevelNativeFacade.SetPersisterConfig(new NetworkPersistorConfig { Url = server.BaseUrl + "/nowhere" });
                LordevelNativeFacade.SetLogLevel(LogLevel.DEBUG);
                LordevelNativeFacade.ActivatePersistors(4);
                LordevelNativeFacade logger = new LordevelNativeFacade("RetryTest");

                logger.LogInfo("lost-" + run);
                LordevelNativeFacade.Flush();
                Assert.True(WaitUntil(() => server.Requests().Any(r => r.Path == "/nowhere" && r.Body.Contains("lost-" + run))), "the first post never arrived");
                // The failed payload is archived when its answer comes back.
                Assert.True(WaitUntil(() => IxsaRix.NetworkPersistor.Archiver.queue.ToArray().Any(p => p.Contains("lost-" + run))), "the failed payload was not archived");
                // The lost statement never reached the log endpoint.
                Assert.DoesNotContain("lost-" + run, server.LogText());

                // Once the persister points at LogUrl, the next statement posts successfully. That
                // success is expected to make the archived payload go out as well.
                LordevelNativeFacade.SetPersisterConfig(new NetworkPersistorConfig { Url = server.LogUrl });
                logger.LogInfo("next-" + run);
                LordevelNativeFacade.Flush();

                Assert.True(WaitUntil(() => server.LogText().Contains("lost-" + run)), "the failed payload was not resent");
                Assert.Contains("next-" + run, server.LogText());
            }
        }
    }
}
