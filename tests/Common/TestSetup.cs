using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The SDK keeps process-wide state (engine, loggers, queues): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sdk.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Points the local application data folder (XDG_DATA_HOME here), where the SDK keeps its
        /// log files and databases, at a fresh folder of this test run, so overlapping runs do not
        /// rotate away or change each other's files. Programs the tests start inherit it.
        /// </summary>
        [ModuleInitializer]
        internal static void IsolateLocalApplicationData()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sdk-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            };
        }
    }
}
