// Stands in for the Windows Runtime JSON API (Windows.Data.Json.JsonObject: Parse, GetNamedObject,
// GetNamedBoolean, GetNamedString) that 001's NetworkTask reads error replies with, on Newtonsoft.Json.
using System;
using Newtonsoft.Json.Linq;

namespace Windows.Data.Json
{
    public sealed class JsonObject
    {
        private readonly JObject value;

        public JsonObject() : this(new JObject()) { }

        private JsonObject(JObject value)
        {
            this.value = value;
        }

        /// <summary>Parses a JSON object; anything else throws.</summary>
        public static JsonObject Parse(string input)
        {
            JToken token = JToken.Parse(input);
            if (!(token is JObject))
            {
                throw new FormatException("JSON value is not an object");
            }
            return new JsonObject((JObject)token);
        }

        public JsonObject GetNamedObject(string name)
        {
            return new JsonObject((JObject)Named(name, JTokenType.Object));
        }

        public bool GetNamedBoolean(string name)
        {
            return (bool)Named(name, JTokenType.Boolean);
        }

        public string GetNamedString(string name)
        {
            return (string)Named(name, JTokenType.String);
        }

        // A missing name or a value of another type throws, as the real API does.
        private JToken Named(string name, JTokenType type)
        {
            JToken token;
            if (!value.TryGetValue(name, out token))
            {
                throw new System.Collections.Generic.KeyNotFoundException("No value named " + name);
            }
            if (token.Type != type)
            {
                throw new InvalidOperationException("Value " + name + " is not of type " + type);
            }
            return token;
        }
    }
}
