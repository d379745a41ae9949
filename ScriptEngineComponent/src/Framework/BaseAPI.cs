/*
 * Turns LuaTables into Json.NET tokens and JSON text, recursing through nested tables.
 * EngineUtils.ConvertToJsObject relies on ToToken to pass tables to scripts.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Framework
{
    public static class BaseAPI
    {
        /// <summary>
        /// JSON text of a table: an array table gives a JSON array, any other table a JSON object.
        /// </summary>
        public static string LuaTableToJSON(LuaTable table)
        {
            return ToToken(table).ToString(Formatting.None);
        }

        internal static JToken ToToken(object value)
        {
            LuaTable table = value as LuaTable;
            if (table != null)
            {
                // An array table gives a JArray, and any hash entries it has are dropped.
                if (table.GetIsArray())
                {
                    JArray array = new JArray();
                    foreach (object item in table.ArrayPart)
                    {
                        array.Add(ToToken(item));
                    }
                    return array;
                }
                JObject obj = new JObject();
                foreach (KeyValuePair<object, object> entry in table.HashPart)
                {
                    obj[entry.Key.ToString()] = ToToken(entry.Value);
                }
                // In a mixed table, array elements are written after the hash keys as "0", "1" and
                // so on. A hash key "0" is overwritten by element 0.
                for (int i = 0; i < table.ArrayPart.Count; i++)
                {
                    obj[i.ToString()] = ToToken(table.ArrayPart[i]);
                }
                return obj;
            }
            if (value == null || value is LuaNil)
            {
                return JValue.CreateNull();
            }
            if (value is JToken token)
            {
                return token;
            }
            if (value is double number)
            {
                // Doubles go through WholeNumber, so 2.0 is written as 2.
                return new JValue(ScriptEngineComponent.EngineUtils.WholeNumber(number));
            }
            // Every other value is serialized by Json.NET.
            return JToken.FromObject(value);
        }
    }
}
