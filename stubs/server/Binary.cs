// Part of the stand-in backend (see Program.cs): binary content. A record's file lives at
// binary/<svc>/<Object>/<key values joined by "_">, with or without an extension. A GET serves it
// (whole with 200, or the asked Range with 206 and Content-Range); an on-demand job POST stores
// the base64 content it carries for the record, or deletes the file when the content is "".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace StubServer
{
    static class Binary
    {
        static readonly object fileLock = new object();

        // GET <url><svc>/<Object>/binary?type=bytes&<key>=<value>...&clientid=..., Range: bytes=a-b.
        // Failures answer the way the client reads them: 200 application/json {"d":{"error":true,...}}.
        public static Reply Download(string dataFolder, ServiceStore service, string table, Dictionary<string, string> query, string range)
        {
            ObjectData od = service?.Find(table);
            if (od == null)
            {
                return Failure("404", "Unknown object " + table);
            }
            var key = new JsonObject();
            foreach (string field in od.Def.Key)
            {
                if (!query.TryGetValue(field, out string value))
                {
                    return Failure("400", "Key field " + field + " missing from the request");
                }
                key[field] = value;
            }
            byte[] content;
            lock (fileLock)
            {
                string file = Existing(dataFolder, service, od, key).FirstOrDefault();
                if (file == null)
                {
                    return Failure("404", "No binary content for " + table + " " + ServiceStore.KeyText(od.Def, key));
                }
                content = File.ReadAllBytes(file);
            }
            if (string.IsNullOrEmpty(range))
            {
                return new Reply { ContentType = "application/octet-stream", Body = content };
            }
            // Only a single range "bytes=a-b" or "bytes=a-" is understood.
            string[] bounds = range.Trim().StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) ? range.Trim().Substring(6).Split('-') : new string[0];
            if (bounds.Length != 2 || !long.TryParse(bounds[0], out long start))
            {
                return new Reply { Status = 400, ContentType = "text/plain", Body = System.Text.Encoding.UTF8.GetBytes("Bad Range " + range) };
            }
            long end = bounds[1].Length == 0 || !long.TryParse(bounds[1], out long asked) ? content.Length - 1 : Math.Min(asked, content.Length - 1);
            if (start >= content.Length || end < start)
            {
                var unsatisfiable = new Reply { Status = 416, ContentType = "text/plain" };
                unsatisfiable.Headers["Content-Range"] = "bytes */" + content.Length;
                return unsatisfiable;
            }
            var partial = new Reply { Status = 206, ContentType = "application/octet-stream", Body = content.Skip((int)start).Take((int)(end - start + 1)).ToArray() };
            partial.Headers["Content-Range"] = "bytes " + start + "-" + end + "/" + content.Length;
            return partial;
        }

        // The job's form body holds a param whose value is JSON {"d":{"syncobjects":[{<key fields>,
        // <binary field>: <base64 or "">}]}}. A refusal is {"d":{"error":true,...}}, as for downloads.
        public static Reply Job(string dataFolder, ServiceStore service, string table, string body)
        {
            ObjectData od = service?.Find(table);
            if (od == null)
            {
                return Failure("404", "Unknown object " + table);
            }
            JsonArray syncObjects = null;
            foreach (string candidate in Program.ParseParams(body, true).Values)
            {
                try
                {
                    syncObjects = JsonNode.Parse(candidate)?["d"]?["syncobjects"] as JsonArray;
                }
                catch (System.Text.Json.JsonException)
                {
                }
                if (syncObjects != null)
                {
                    break;
                }
            }
            if (syncObjects == null)
            {
                return Failure("400", "No d.syncobjects in the job request");
            }
            foreach (JsonObject syncObject in syncObjects.OfType<JsonObject>())
            {
                string column = od.Def.Binary.FirstOrDefault(syncObject.ContainsKey);
                if (column == null || od.Def.Key.Any(k => !syncObject.ContainsKey(k)))
                {
                    return Failure("400", "A job record needs the key fields and a binary field of " + table);
                }
                string content = ServiceStore.ValueText(syncObject[column]);
                lock (fileLock)
                {
                    foreach (string file in Existing(dataFolder, service, od, syncObject))
                    {
                        File.Delete(file);
                    }
                    if (content.Length > 0)
                    {
                        byte[] bytes;
                        try
                        {
                            bytes = Convert.FromBase64String(content);
                        }
                        catch (FormatException)
                        {
                            return Failure("400", "The content of " + column + " is not base64");
                        }
                        string folder = Folder(dataFolder, service, od);
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(Path.Combine(folder, Program.SafeName(ServiceStore.KeyText(od.Def, syncObject))), bytes);
                    }
                }
            }
            return Reply.Json(new JsonObject { ["opstatus"] = 0, ["httpStatusCode"] = 200 });
        }

        static string Folder(string dataFolder, ServiceStore service, ObjectData od)
        {
            return Path.Combine(dataFolder, "binary", Program.SafeName(service.Name), Program.SafeName(od.Def.Name));
        }

        static IEnumerable<string> Existing(string dataFolder, ServiceStore service, ObjectData od, JsonObject key)
        {
            string folder = Folder(dataFolder, service, od);
            string name = Program.SafeName(ServiceStore.KeyText(od.Def, key));
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(folder).Where(f => Path.GetFileName(f) == name || Path.GetFileNameWithoutExtension(f) == name).ToList();
        }

        static Reply Failure(string code, string message)
        {
            return Reply.Json(new JsonObject { ["d"] = new JsonObject { ["error"] = true, ["mfcode"] = code, ["msg"] = message } });
        }
    }
}
