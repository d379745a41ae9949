// Stands in for the backend the SDK talks to and that cannot be had here: object services (their
// metadata, offline object download and upload), binary content downloads, on-demand binary jobs
// and the network logger's intake. It listens on 127.0.0.1 only, on the port given on its command
// line, and answers from the data folder given on its command line plus what clients send:
//   GET  /metadata/<svc>                      metadata/<svc>.json
//   POST /services/<svc>/objects/<Object>     X-Http-Method-Override GET: download; UPLOAD: upload
//   POST /services/<svc>?offline=true...      the same for every object of the service
//   GET  .../<svc>/<Object>/binary?<key>=...  the record's file (binary/<svc>/<Object>/<key>[.ext]), Range gives 206
//   POST .../<svc>/<Object>/binary            on-demand binary job (base64 content stored, "" deletes)
//   POST /logs                                body appended to logs.txt
// Every request is recorded, one JSON line each, in requests.jsonl in the data folder.
// Usage: StubServer <port> <dataFolder> [--parent <pid>] (with --parent it ends when that process does).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StubServer
{
    /// <summary>
    /// Each accepted connection is handled on its own thread-pool task, which reads the whole body,
    /// splits the raw URL into path and query, and appends the request to requests.jsonl before
    /// routing it, so the log still holds requests whose routing then fails. Any exception while
    /// recording or routing becomes a 500 reply carrying the exception text. Object services are
    /// built lazily on first use from their metadata file and cached by name, ignoring case.
    /// SafeName turns URL parts into file names. One shared lock keeps the concurrent appends to
    /// both log files from interleaving.
    /// </summary>
    class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        // Quotes and non-ASCII text stay readable in answers and in the requests log.
        public static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Reply Json(JsonNode json, int status = 200)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToJsonString(Plain)) };
        }

        public static Reply Error(int status, string message)
        {
            return Json(new JsonObject { ["opstatus"] = status, ["httpStatusCode"] = status, ["errmsg"] = message }, status);
        }
    }

    static class Program
    {
        static string dataFolder;
        static readonly object fileLock = new object();
        static readonly Dictionary<string, ServiceStore> services = new Dictionary<string, ServiceStore>(StringComparer.OrdinalIgnoreCase);

        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: StubServer <port> <dataFolder> [--parent <pid>]");
                return 2;
            }
            dataFolder = Path.GetFullPath(args[1]);
            if (args.Length >= 4 && args[2] == "--parent" && int.TryParse(args[3], out int parentId))
            {
                WatchParent(parentId);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ with data folder " + dataFolder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        static void WatchParent(int parentId)
        {
            Process parent = Process.GetProcessById(parentId);
            new Thread(() => { parent.WaitForExit(); Environment.Exit(0); }) { IsBackground = true }.Start();
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string rawUrl = request.RawUrl ?? "/";
                int q = rawUrl.IndexOf('?');
                string path = q < 0 ? rawUrl : rawUrl.Substring(0, q);
                string rawQuery = q < 0 ? "" : rawUrl.Substring(q + 1);
                Dictionary<string, string> query = ParseParams(rawQuery, false);
                RecordRequest(request, path, rawQuery, query, body);
                reply = Route(request, path, query, body);
            }
            catch (Exception e)
            {
                reply = Reply.Error(500, e.ToString());
            }
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.ContentType;
                foreach (KeyValuePair<string, string> header in reply.Headers)
                {
                    response.Headers[header.Key] = header.Value;
                }
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not send the reply: " + e.Message);
            }
        }

        static Reply Route(HttpListenerRequest request, string path, Dictionary<string, string> query, string body)
        {
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string method = request.HttpMethod.ToUpperInvariant();
            string methodOverride = (request.Headers["X-Http-Method-Override"] ?? "").ToUpperInvariant();

            if (method == "GET" && parts.Length == 2 && parts[0] == "metadata")
            {
                string file = Path.Combine(dataFolder, "metadata", SafeName(parts[1]) + ".json");
                if (!File.Exists(file))
                {
                    return Reply.Error(404, "No metadata for object service " + parts[1]);
                }
                return new Reply { Body = File.ReadAllBytes(file) };
            }
            if (method == "POST" && parts.Length >= 2 && parts[0] == "services")
            {
                ServiceStore service = Service(parts[1]);
                if (service == null)
                {
                    return Reply.Error(404, "Unknown object service " + parts[1]);
                }
                if (parts.Length == 4 && parts[2] == "objects")
                {
                    return ObjectRequest(service, parts[3], methodOverride, request, query, body);
                }
                if (parts.Length == 2)
                {
                    return ObjectRequest(service, null, methodOverride, request, query, body);
                }
            }
            if (parts.Length >= 3 && parts[parts.Length - 1] == "binary")
            {
                ServiceStore service = Service(parts[parts.Length - 3]);
                string table = parts[parts.Length - 2];
                if (method == "GET")
                {
                    return Binary.Download(dataFolder, service, table, query, request.Headers["Range"]);
                }
                if (method == "POST")
                {
                    return Binary.Job(dataFolder, service, table, body);
                }
            }
            if (method == "POST" && parts.Length == 1 && parts[0] == "logs")
            {
                lock (fileLock)
                {
                    File.AppendAllText(Path.Combine(dataFolder, "logs.txt"), body);
                }
                return Reply.Json(new JsonObject { ["opstatus"] = 0, ["httpStatusCode"] = 200 });
            }
            return Reply.Error(404, "No such resource: " + request.HttpMethod + " " + path);
        }

        static Reply ObjectRequest(ServiceStore service, string objectName, string methodOverride, HttpListenerRequest request, Dictionary<string, string> query, string body)
        {
            if (methodOverride == "GET")
            {
                return Reply.Json(objectName == null ? service.DownloadService(query, body) : service.DownloadObject(objectName, query, body));
            }
            if (methodOverride == "UPLOAD")
            {
                return Reply.Json(service.Upload(objectName, body, request.Headers["X-Mivetia-RequestCacheId"]));
            }
            return Reply.Error(400, "X-Http-Method-Override must be GET or UPLOAD");
        }

        static ServiceStore Service(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out ServiceStore service))
                {
                    string file = Path.Combine(dataFolder, "metadata", SafeName(name) + ".json");
                    if (!File.Exists(file))
                    {
                        return null;
                    }
                    service = new ServiceStore(name, JsonNode.Parse(File.ReadAllText(file)).AsObject(), Path.Combine(dataFolder, "objects", SafeName(name)));
                    services[name] = service;
                }
                return service;
            }
        }

        internal static string SafeName(string name)
        {
            var builder = new StringBuilder();
            foreach (char c in name)
            {
                builder.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            string safe = builder.ToString();
            return safe.Trim('.').Length == 0 ? "_" + safe : safe;
        }

        // Query strings and form bodies: key=value pairs joined by '&', values percent-escaped
        // (and '+' for a space in forms).
        internal static Dictionary<string, string> ParseParams(string text, bool form)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                if (form)
                {
                    key = key.Replace('+', ' ');
                    value = value.Replace('+', ' ');
                }
                result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
            }
            return result;
        }

        static void RecordRequest(HttpListenerRequest request, string path, string rawQuery, Dictionary<string, string> query, string body)
        {
            var headers = new JsonObject();
            foreach (string name in request.Headers.AllKeys)
            {
                headers[name] = string.Join(", ", request.Headers.GetValues(name));
            }
            var cookies = new JsonObject();
            foreach (string cookie in (request.Headers["Cookie"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = cookie.IndexOf('=');
                if (eq > 0)
                {
                    cookies[cookie.Substring(0, eq).Trim()] = cookie.Substring(eq + 1).Trim();
                }
            }
            var queryParams = new JsonObject();
            foreach (KeyValuePair<string, string> param in query)
            {
                queryParams[param.Key] = param.Value;
            }
            var line = new JsonObject
            {
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["method"] = request.HttpMethod,
                ["path"] = path,
                ["query"] = rawQuery,
                ["queryParams"] = queryParams,
                ["headers"] = headers,
                ["cookies"] = cookies,
                ["body"] = body
            };
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(dataFolder, "requests.jsonl"), line.ToJsonString(Reply.Plain) + "\n");
            }
        }
    }
}
