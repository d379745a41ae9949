/*
 * Converts values in both directions between the script runtime and the host. ConvertToJsObject
 * tests a host value's type in a fixed order and recurses into JSON tokens, tables, dictionaries
 * and enumerables. A LuaTable goes first through BaseAPI.ToToken, which in turn calls WholeNumber,
 * so table numbers and dictionary numbers are trimmed the same way. ConvertFromJsObject switches
 * on the script type and recurses through arrays, errors and plain objects. HasException is the
 * step that turns an Error value built here into the pending script exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Foundation;
using Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ScriptEngineComponent
{
    /// <summary>
    /// Converts values between script and host. Script objects come to the host as
    /// Dictionary&lt;string, object&gt;, arrays as object[], functions as JsFunction, wrappers as their
    /// host object; numbers as double.
    /// </summary>
    internal static class EngineUtils
    {
        internal static JavaScriptValue ConvertToJsObject(object obj)
        {
            // Null and LuaNil both become script null, so nil slots inside a table also come out
            // as null.
            if (obj == null || obj is LuaNil)
            {
                return JavaScriptValue.Null;
            }
            if (obj is string text)
            {
                return JavaScriptValue.FromString(text);
            }
            if (obj is bool flag)
            {
                return JavaScriptValue.FromBoolean(flag);
            }
            // A JValue unwraps to its raw value and recurses, so a JSON number reaches the
            // IConvertible branch and a JSON null reaches the null branch.
            if (obj is JValue jValue)
            {
                return ConvertToJsObject(jValue.Value);
            }
            if (obj is char || obj is DateTime)
            {
                return JavaScriptValue.FromString(obj.ToString());
            }
            // String and bool are IConvertible too and are caught above. The remaining numeric
            // types become doubles, so a long above 2^53 loses precision.
            if (obj is IConvertible)
            {
                return JavaScriptValue.FromDouble(Convert.ToDouble(obj));
            }
            // A function that came from script goes back as the same script value it wraps.
            if (obj is JsFunction function)
            {
                return function.NativePtr;
            }
            // A host object maps to the wrapper registered for it; one with no entry in the map
            // becomes null rather than a new wrapper.
            if (obj is IJsConvertible hostObject)
            {
                JavaScriptValue wrapper;
                return ScriptEngine.platformObjIdJsObjMap.TryGetValue(hostObject, out wrapper) ? wrapper : JavaScriptValue.Null;
            }
            // The result is a real script Error, so HasException recognises it and the script sees
            // it thrown with code and name set.
            if (obj is LordevelExceptionInfo info)
            {
                JavaScriptValue error = JavaScriptValue.CreateError(JavaScriptValue.FromString(info.Message));
                error.SetProperty(JavaScriptPropertyId.FromString("code"), JavaScriptValue.FromInt32(info.Code), false);
                error.SetProperty(JavaScriptPropertyId.FromString("name"), JavaScriptValue.FromString(info.Name), false);
                return error;
            }
            // Any other exception reaches the script only as its message string, not as an Error.
            if (obj is Exception exception)
            {
                return JavaScriptValue.FromString(exception.Message);
            }
            // This test must come before the IEnumerable one, since a JObject also enumerates its
            // properties and would otherwise become an array.
            if (obj is JObject jObject)
            {
                JavaScriptValue result = JavaScriptValue.CreateObject();
                foreach (KeyValuePair<string, JToken> entry in jObject)
                {
                    result.SetProperty(JavaScriptPropertyId.FromString(entry.Key), ConvertToJsObject(entry.Value), false);
                }
                return result;
            }
            // An array table becomes a script array. Any other table becomes an object whose array
            // elements have the keys "0", "1" and so on.
            if (obj is LuaTable table)
            {
                return ConvertToJsObject(BaseAPI.ToToken(table));
            }
            // Keys come from ToString, so two keys with the same text leave only the later value.
            if (obj is IDictionary dictionary)
            {
                JavaScriptValue result = JavaScriptValue.CreateObject();
                foreach (DictionaryEntry entry in dictionary)
                {
                    result.SetProperty(JavaScriptPropertyId.FromString(entry.Key.ToString()), ConvertToJsObject(entry.Value), false);
                }
                return result;
            }
            // Lists, arrays and JArrays are copied in order into a script array. Strings never get
            // here, because they are handled above.
            if (obj is IEnumerable enumerable)
            {
                List<object> items = new List<object>();
                foreach (object item in enumerable)
                {
                    items.Add(item);
                }
                return ToJsArray(items);
            }
            // Anything left over reaches the script as its ToString text.
            return JavaScriptValue.FromString(obj.ToString());
        }

        /// <summary>
        /// Script numbers arrive as doubles; a whole one becomes an int, or a long beyond int's
        /// range, as JSON.stringify writes it.
        /// </summary>
        internal static object WholeNumber(double number)
        {
            // This keeps fractions, NaN, infinities and magnitudes from 1e15 upward as double. For
            // example, 2.5 and 1e15 stay double, while 3.0 goes on to the int test.
            if (number != Math.Floor(number) || Math.Abs(number) >= 1e15)
            {
                return number;
            }
            // For example, 3.0 gives int 3, and 3e9 is beyond int's range, so it gives long
            // 3000000000.
            if (number >= int.MinValue && number <= int.MaxValue)
            {
                return (int)number;
            }
            return (long)number;
        }

        private static JavaScriptValue ToJsArray(IList<object> items)
        {
            JavaScriptValue array = JavaScriptValue.CreateArray((uint)items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                array.SetIndexedProperty(JavaScriptValue.FromInt32(i), ConvertToJsObject(items[i]));
            }
            return array;
        }

        internal static object ConvertFromJsObject(JavaScriptValue value)
        {
            // An invalid handle is treated like undefined.
            if (!value.IsValid)
            {
                return null;
            }
            switch (value.ValueType)
            {
                case JavaScriptValueType.Undefined:
                case JavaScriptValueType.Null:
                    return null;
                case JavaScriptValueType.Number:
                    // Every number arrives as a double; WholeNumber trims it later only where a
                    // table or dictionary is built.
                    return value.ToDouble();
                case JavaScriptValueType.String:
                    return value.ToString();
                case JavaScriptValueType.Boolean:
                    return value.ToBoolean();
                case JavaScriptValueType.Function:
                    // The JsFunction constructor adds a reference to the script value, which holds
                    // until its Release is called.
                    return new JsFunction(value);
                case JavaScriptValueType.Array:
                    // The length comes from the length property, so holes and undefined elements
                    // become null entries.
                    int length = (int)value.GetProperty(JavaScriptPropertyId.FromString("length")).ToDouble();
                    object[] items = new object[length];
                    for (int i = 0; i < length; i++)
                    {
                        items[i] = ConvertFromJsObject(value.GetIndexedProperty(JavaScriptValue.FromInt32(i)));
                    }
                    return items;
                // Name, message and stack are read explicitly, so they appear even when they are
                // not own properties of the error; a missing one becomes null.
                case JavaScriptValueType.Error:
                    Dictionary<string, object> error = ToDictionary(value);
                    foreach (string name in new[] { "name", "message", "stack" })
                    {
                        error[name] = ConvertFromJsObject(value.GetProperty(JavaScriptPropertyId.FromString(name)));
                    }
                    return error;
                default:
                    // An object carrying external data resolves to its host object rather than to
                    // a dictionary.
                    if (value.HasExternalData)
                    {
                        return GetIJsConvertible(value.ExternalData);
                    }
                    return ToDictionary(value);
            }
        }

        private static Dictionary<string, object> ToDictionary(JavaScriptValue value)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // Only own property names are copied; properties inherited from the prototype are not.
            JavaScriptValue names = value.GetOwnPropertyNames();
            int length = (int)names.GetProperty(JavaScriptPropertyId.FromString("length")).ToDouble();
            for (int i = 0; i < length; i++)
            {
                string name = names.GetIndexedProperty(JavaScriptValue.FromInt32(i)).ToString();
                result[name] = ConvertFromJsObject(value.GetProperty(JavaScriptPropertyId.FromString(name)));
            }
            return result;
        }

        internal static object[] CovertFromJsArgs(JavaScriptValue[] args, int startIndex)
        {
            List<object> result = new List<object>();
            // Arguments before startIndex are skipped, and a null array gives an empty result.
            for (int i = startIndex; args != null && i < args.Length; i++)
            {
                result.Add(ConvertFromJsObject(args[i]));
            }
            return result.ToArray();
        }

        internal static JavaScriptValue[] ConvertToJsArgs(object[] args, ScriptEngine engine)
        {
            if (args == null)
            {
                return null;
            }
            JavaScriptValue[] result = new JavaScriptValue[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                result[i] = ConvertToJsObject(args[i]);
            }
            return result;
        }

        internal static IJsConvertible GetIJsConvertible(IntPtr externalData)
        {
            // A zero pointer means there is no host object. A handle whose target is not
            // IJsConvertible also gives null.
            if (externalData == IntPtr.Zero)
            {
                return null;
            }
            return GCHandle.FromIntPtr(externalData).Target as IJsConvertible;
        }

        internal static string GetJsonString(JavaScriptValue value)
        {
            return JsonConvert.SerializeObject(ConvertFromJsObject(value));
        }

        /// <summary>
        /// An Error value becomes the pending script exception, so the script call that produced it
        /// throws it.
        /// </summary>
        internal static bool HasException(this JavaScriptValue value)
        {
            // Setting the exception is a side effect of this test, so callers must return right
            // after a true result.
            if (value.ValueType == JavaScriptValueType.Error)
            {
                JavaScriptContext.SetException(value);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The start publishes plain native classes only: no class is an error, widget, alert or
        /// form class.
        /// </summary>
        internal static bool isLordevelError(string className)
        {
            return false;
        }

        internal static bool isWidget(string className)
        {
            return false;
        }

        internal static bool IsAlertWidget(string className)
        {
            return false;
        }

        internal static bool isFormWidget(string className)
        {
            return false;
        }
    }
}
