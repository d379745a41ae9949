/*
 * Shared Json.NET settings: date-like strings stay plain strings when parsed, and HTML-sensitive
 * characters are escaped when written.
 */
using Newtonsoft.Json;

namespace OfflineObjects.Utils
{
    class JsonFormatting
    {
        public static JsonSerializerSettings FormatSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            StringEscapeHandling = StringEscapeHandling.EscapeHtml
        };
    }
}
