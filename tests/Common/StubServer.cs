using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Sdk.Tests
{
    /// <summary>
    /// Runs stubs/server (the stand-in backend) for a test: builds it once per test run into this
    /// test run's output folder, copies its sample data folder to a fresh temp folder (prepareData
    /// may change that copy before the start), starts it on a free 127.0.0.1 port and stops it on
    /// Dispose. The sample service is "Library" with the objects Author and Book.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string ServiceName = "Library";

        static readonly Lazy<string> serverDll = new Lazy<string>(Build, LazyThreadSafetyMode.ExecutionAndPublication);

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public int Port { get; }

        /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
        public string BaseUrl { get; }

        /// <summary>The server's own copy of the data folder; it writes requests.jsonl and logs.txt there.</summary>
        public string DataFolder { get; }

        /// <summary>objectServicesList url: objects at url/objects/Name, the service level at url itself.</summary>
        public string ServiceUrl(string service = ServiceName) => BaseUrl + "/services/" + service;

        /// <summary>objectServicesList metadata_url.</summary>
        public string MetadataUrl(string service = ServiceName) => BaseUrl + "/metadata/" + service;

        /// <summary>Binary download config URL (ends with "/"); the scope name is the service name.</summary>
        public string BinaryUrl => BaseUrl + "/binary/";

        /// <summary>URL of an on-demand binary job for the records of one object.</summary>
        public string BinaryJobUrl(string objectName, string service = ServiceName) => BaseUrl + "/binary/" + service + "/" + objectName + "/binary";

        /// <summary>Network logger URL; each POST body is appended to logs.txt.</summary>
        public string LogUrl => BaseUrl + "/logs";

        public StubServer(Action<string> prepareData = null)
        {
            string dll = serverDll.Value;
            DataFolder = Path.Combine(Path.GetTempPath(), "stubserver-" + Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(RepositoryRoot(), "stubs", "server", "data"), DataFolder);
            prepareData?.Invoke(DataFolder);

            for (int attempt = 1; ; attempt++)
            {
                Port = FreePort();
                BaseUrl = "http://127.0.0.1:" + Port;
                var listening = new ManualResetEventSlim();
                var start = new ProcessStartInfo(DotnetHost())
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                foreach (string arg in new[] { dll, Port.ToString(), DataFolder, "--parent", Environment.ProcessId.ToString() })
                {
                    start.ArgumentList.Add(arg);
                }
                process = new Process { StartInfo = start };
                DataReceivedEventHandler collect = (sender, e) =>
                {
                    if (e.Data == null) return;
                    lock (output) output.AppendLine(e.Data);
                    if (e.Data.StartsWith("Listening on")) listening.Set();
                };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (listening.Wait(TimeSpan.FromSeconds(30)))
                {
                    return;
                }
                Stop();
                if (attempt == 3)
                {
                    throw new InvalidOperationException("The stub server did not start:\n" + Output);
                }
            }
        }

        /// <summary>What the server printed.</summary>
        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Every request the server received so far, oldest first.</summary>
        public IReadOnlyList<StubRequest> Requests()
        {
            var requests = new List<StubRequest>();
            string text = ReadShared(Path.Combine(DataFolder, "requests.jsonl"));
            // A line still being written (no newline yet) is left for the next call.
            foreach (string line in text.Substring(0, text.LastIndexOf('\n') + 1).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                using (JsonDocument json = JsonDocument.Parse(line))
                {
                    JsonElement root = json.RootElement;
                    requests.Add(new StubRequest
                    {
                        Method = root.GetProperty("method").GetString(),
                        Path = root.GetProperty("path").GetString(),
                        Query = root.GetProperty("query").GetString(),
                        QueryParams = Map(root.GetProperty("queryParams"), StringComparer.Ordinal),
                        Headers = Map(root.GetProperty("headers"), StringComparer.OrdinalIgnoreCase),
                        Cookies = Map(root.GetProperty("cookies"), StringComparer.Ordinal),
                        Body = root.GetProperty("body").GetString(),
                    });
                }
            }
            return requests;
        }

        /// <summary>Everything the network logger POSTed so far, as one text.</summary>
        public string LogText()
        {
            return ReadShared(Path.Combine(DataFolder, "logs.txt"));
        }

        public void Dispose()
        {
            Stop();
            try
            {
                Directory.Delete(DataFolder, true);
            }
            catch (IOException)
            {
            }
        }

        void Stop()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        static Dictionary<string, string> Map(JsonElement json, StringComparer comparer)
        {
            var map = new Dictionary<string, string>(comparer);
            foreach (JsonProperty property in json.EnumerateObject())
            {
                map[property.Name] = property.Value.GetString();
            }
            return map;
        }

        /// <summary>A file's text while others may write or delete it; "" when it cannot be read.</summary>
        internal static string ReadShared(string file)
        {
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (IOException)
            {
                return "";
            }
        }

        /// <summary>A 127.0.0.1 port nothing listens on.</summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        static string DotnetHost()
        {
            string host = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
            return !string.IsNullOrEmpty(host) && File.Exists(host) ? host : "dotnet";
        }

        internal static string RepositoryRoot([CallerFilePath] string sourceFile = "")
        {
            foreach (string start in new[] { Path.GetDirectoryName(sourceFile), Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (string dir = start; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                {
                    if (File.Exists(Path.Combine(dir, "stubs", "server", "StubServer.csproj")))
                    {
                        return dir;
                    }
                }
            }
            throw new InvalidOperationException("stubs/server/StubServer.csproj not found");
        }

        // Builds stubs/server into this test run's output folder (so its bin and obj stay out of
        // the work tree and away from other test runs) and returns the server's dll.
        static string Build()
        {
            string project = Path.Combine(RepositoryRoot(), "stubs", "server", "StubServer.csproj");
            string artifacts = Path.Combine(AppContext.BaseDirectory, "stubserver");
            var start = new ProcessStartInfo(DotnetHost())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in new[] { "build", project, "--artifacts-path", artifacts, "--disable-build-servers", "-nologo", "-v:q" })
            {
                start.ArgumentList.Add(arg);
            }
            // The test host's own MSBuild settings must not leak into this build.
            foreach (string name in start.Environment.Keys.Where(k => k.StartsWith("MSBUILD", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                start.Environment.Remove(name);
            }
            using (Process build = Process.Start(start))
            {
                var log = new StringBuilder();
                build.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                build.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                build.BeginOutputReadLine();
                build.BeginErrorReadLine();
                if (!build.WaitForExit(180000))
                {
                    build.Kill(true);
                    throw new InvalidOperationException("Building the stub server took too long");
                }
                build.WaitForExit();
                string dll = Path.Combine(artifacts, "bin", "StubServer", "debug", "StubServer.dll");
                if (build.ExitCode != 0 || !File.Exists(dll))
                {
                    throw new InvalidOperationException("Building the stub server failed:\n" + log);
                }
                return dll;
            }
        }
    }

    /// <summary>One request the stub server received, as it recorded it.</summary>
    public sealed class StubRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        /// <summary>The raw query string, without "?".</summary>
        public string Query { get; set; }
        public IReadOnlyDictionary<string, string> QueryParams { get; set; }
        /// <summary>Header values by name (any case); repeated headers joined by ", ".</summary>
        public IReadOnlyDictionary<string, string> Headers { get; set; }
        public IReadOnlyDictionary<string, string> Cookies { get; set; }
        public string Body { get; set; }

        public override string ToString()
        {
            return Method + " " + Path + (string.IsNullOrEmpty(Query) ? "" : "?" + Query);
        }
    }
}
