/*
 * Converts data between .NET dictionaries and the script-facing LuaTable form, and wraps script
 * functions as native callbacks. ConvertDictionaryToLuaTable goes one way and
 * ConvertLuaTableToDictionary and ConvertLuaTableToList go the other, recursing into nested tables
 * and choosing list or dictionary by the table's array flag. CreateCallback and
 * CreateSyncProgressCallback attach handlers that run these conversions before invoking the script
 * function. Error payloads pass through ReformErrorResponse, so the script receives code and
 * message keys instead of errcode and errmsg.
 */
using System;
using System.Collections.Generic;
using Framework;
using Newtonsoft.Json.Linq;
using OfflineObjects.Exceptions;
using OfflineObjects.Logger;
using OfflineObjects.SyncMFInterface;
using SDKCommons.CommonUtility;


namespace OfflineObjects.FFI
{
        internal static class FFIUtils
        {
        /// <summary>
        /// Recursively builds a LuaTable by checking each value's type in order. A list of
        /// dictionaries becomes an array table of converted tables, a nested dictionary is
        /// converted recursively, a JValue is unwrapped to its raw value, an exception is stored as
        /// its ToString text, and anything else is stored unchanged. For example {"n": JValue(5),
        /// "rows": [{"x": 1}]} gives n = 5 and rows = an array table holding one table with x = 1.
        /// </summary>
        internal static LuaTable ConvertDictionaryToLuaTable(Dictionary<string, object> dictionary)
        {
            if (dictionary == null)
            {
                return null;
            }

            LuaTable result = new LuaTable();
            foreach (var item in dictionary)
            {
                // Only this list type is expanded; other list types fall through to the last
                // branch and are stored as they are.
                if (item.Value is List<Dictionary<string, object>>)
                {
                    LuaTable listTable = new LuaTable(isArray: true);

                    foreach (Dictionary<string, object> innerDict in item.Value as List<Dictionary<string, object>>)
                    {
                        listTable.Add(ConvertDictionaryToLuaTable(innerDict));
                    }

                    result.setTable(item.Key, listTable);
                }
                else if (item.Value is Dictionary<string, object>)
                {
                    result.setTable(item.Key, ConvertDictionaryToLuaTable(item.Value as Dictionary<string, object>));
                }
                else if (item.Value is JValue)
                {
                    result.setTable(item.Key, (item.Value as JValue).Value);
                }
                else if (item.Value is Exception)
                {
                    result.setTable(item.Key, item.Value.ToString());
                }
                else
                {
                    result.setTable(item.Key, item.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Flattens one level of a LuaTable's hash part into string pairs by calling ToString on
        /// each key and value; nested tables are not expanded. Dictionary.Add throws
        /// ArgumentException if two keys produce the same text.
        /// </summary>
        internal static Dictionary<string, string> ConvertToDictionaryOfStrings(LuaTable luaTable)
        {
            if (luaTable == null)
            {
                return null;
            }

            Dictionary<string, string> result = new Dictionary<string, string>();
            var table = luaTable.getHashEnumerator();
            while (table.MoveNext())
            {
                result.Add(table.Key.ToString(), table.Value.ToString());
            }

            return result;
        }

        /// <summary>
        /// Maps each hash key to the string dictionary of its value; a value that is not a LuaTable
        /// becomes null through the as cast and ConvertToDictionaryOfStrings' null check.
        /// </summary>
        internal static Dictionary<string, Dictionary<string, string>> ConvertToDictionaryOfStringAndDictionary(LuaTable luaTable)
        {
            if (luaTable == null)
            {
                return null;
            }

            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            var table = luaTable.getHashEnumerator();
            while (table.MoveNext())
            {
                var valueElem = table.Value;
                result.Add(table.Key.ToString(), ConvertToDictionaryOfStrings(valueElem as LuaTable));
            }

            return result;
        }

        /// <summary>
        /// Wraps optional script success and error functions in a KSSyncCallback; when a function
        /// is missing, a logging handler is attached in its place so each event still has a
        /// handler.
        /// </summary>
        internal static KSSyncCallback CreateCallback(IJSFunction successCallback, IJSFunction errorCallback)
        {
            KSSyncCallback resCallback = new KSSyncCallback();
            if (successCallback != null)
            {
                resCallback.Success += obj =>
                {
                    // Dictionary results are converted to LuaTables; any other result reaches the
                    // script as it is.
                    if (obj is Dictionary<string, object>)
                    {
                        obj = ConvertDictionaryToLuaTable(obj as Dictionary<string, object>);
                    }
                    successCallback.doExecuteClosure(new object[] { obj }, true);
                };
            }
            else
            {
                KSSyncLogger.Instance.LogWarning("successCallback not defined - using default logic");
                resCallback.Success += obj =>
                {

                    KSSyncLogger.Instance.LogInfo("Success : " + obj);
                };
            }

            if (errorCallback != null)
            {
                resCallback.Failure += exp =>
                {
                    // Failures come in three shapes: a raw error dictionary, which is renamed and
                    // converted; a KSOfflineObjectsException, which is unpacked into a dictionary
                    // first; or anything else, which the script receives as plain text.
                    if (exp is Dictionary<string, object>)
                    {
                        exp = ConvertDictionaryToLuaTable(ReformErrorResponse(exp as Dictionary<string, object>));
                        errorCallback.doExecuteClosure(new object[] { exp }, true);
                    }
                    else if (exp is KSOfflineObjectsException)
                    {
                        KSOfflineObjectsException ex = exp as KSOfflineObjectsException;
                        // The keys are written as errcode and errmsg so ReformErrorResponse
                        // renames them, giving the same shape as the dictionary branch above. The
                        // inner exception stored under callStack becomes a string in
                        // ConvertDictionaryToLuaTable.
                        Dictionary<string, object> errorDictionary = new Dictionary<string, object>();
                        DictionaryUtility.AddOrUpdateDictionary(errorDictionary, "errcode", ex.ErrorCode);
                        DictionaryUtility.AddOrUpdateDictionary(errorDictionary, "errmsg", ex.Message);
                        if (ex.SyncErrors != null)
                        { DictionaryUtility.AddOrUpdateDictionary(errorDictionary, "syncErrors", ex.SyncErrors); }
                        DictionaryUtility.AddOrUpdateDictionary(errorDictionary, "callStack", ex.InnerException);
                        DictionaryUtility.AddOrUpdateDictionary(errorDictionary, "domain", ex.Domain);

                        errorDictionary = ReformErrorResponse(errorDictionary);
                        exp = ConvertDictionaryToLuaTable(errorDictionary);
                        errorCallback.doExecuteClosure(new object[] { exp }, true);
                    }
                    else
                    {
                        errorCallback.doExecuteClosure(new object[] { exp.ToString() }, true);
                    }
                };
            }
            else
            {
                KSSyncLogger.Instance.LogWarning("errorCallback not defined - using default logic");
                resCallback.Failure += ex =>
                {
                    KSSyncLogger.Instance.LogError("Failure : " + ex);
                };
            }

            return resCallback;
        }

        /// <summary>
        /// Renames errcode to code and errmsg to message, removing each old key before adding the
        /// new one. errorResponseCopy is the same object, so the caller's dictionary is changed in
        /// place and also returned. For example {errcode: 1001, errmsg: "Timeout"} becomes {code:
        /// 1001, message: "Timeout"}. A dictionary with neither key comes back unchanged, and Add
        /// throws if code or message already exists next to the old key.
        /// </summary>
        internal static Dictionary<string, object> ReformErrorResponse(Dictionary<string, object> errorResponse)
        {
            var errorResponseCopy = errorResponse;
            object code;
            if (DictionaryUtility.TryGetValue<string, object>(errorResponseCopy, "errcode", out code))
            {
                errorResponseCopy.Remove("errcode");
                errorResponseCopy.Add("code", code);
            }

            object message;
            if (DictionaryUtility.TryGetValue<string, object>(errorResponseCopy, "errmsg", out message))
            {
                errorResponseCopy.Remove("errmsg");
                errorResponseCopy.Add("message", message);
            }
            return errorResponseCopy;
        }

        /// <summary>
        /// Same pattern as CreateCallback for progress events: dictionary payloads become LuaTables
        /// for the script function, and a missing function is replaced by info logging.
        /// </summary>
        internal static OfflineObjects.SyncMFInterface.KSSyncProgressCallback CreateSyncProgressCallback(IJSFunction progressCallback)
        {
            OfflineObjects.SyncMFInterface.KSSyncProgressCallback resCallback = new OfflineObjects.SyncMFInterface.KSSyncProgressCallback();
            if (progressCallback != null)
            {
                resCallback.SyncProgress += obj =>
                {
                    if (obj is Dictionary<string, object>)
                    {
                        obj = ConvertDictionaryToLuaTable(obj as Dictionary<string, object>);
                    }
                    progressCallback.doExecuteClosure(new object[] { obj }, true);
                };
            }
            else
            {
                KSSyncLogger.Instance.LogWarning("progressCallback not defined - using default logic");
                resCallback.SyncProgress += obj =>
                {
                    KSSyncLogger.Instance.LogInfo("Progress : " + obj);
                };
            }

            return resCallback;
        }

        /// <summary>
        /// The reverse of ConvertDictionaryToLuaTable over the hash part: nested tables flagged as
        /// arrays become lists, other nested tables become dictionaries, LuaNil becomes null, and
        /// other values are kept. Keys are stored by their ToString text.
        /// </summary>
        internal static Dictionary<string, object> ConvertLuaTableToDictionary(LuaTable luaTable)
        {
            if (luaTable == null)
            {
                return null;
            }

            Dictionary<string, object> result = new Dictionary<string, object>();
            var table = luaTable.getHashEnumerator();
            while (table.MoveNext())
            {
                if (table.Value is LuaTable)
                {
                    if ((table.Value as LuaTable).GetIsArray())
                    {
                        result.Add(table.Key.ToString(), ConvertLuaTableToList(table.Value as LuaTable));
                    }
                    else
                    {
                        result.Add(table.Key.ToString(), ConvertLuaTableToDictionary(table.Value as LuaTable));
                    }
                }
                else if (table.Value is LuaNil)
                {
                    result.Add(table.Key.ToString(), null);
                }
                else
                {
                    result.Add(table.Key.ToString(), table.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads only the array part. Every table element becomes a dictionary, even one flagged as
        /// an array, and non-table elements are kept as they are and logged.
        /// </summary>
        internal static List<object> ConvertLuaTableToList(LuaTable luaTable)
        {
            if (luaTable == null)
            {
                return null;
            }

            List<object> result = new List<object>();
            var arrayIterator = luaTable.getArrayEnumerator();
            // This MoveNext advances without reading, so the first position the enumerator yields
            // is never added and conversion starts at the second.
            arrayIterator.MoveNext();

            while (arrayIterator.MoveNext())
            {
                if (arrayIterator.Current is LuaTable)
                {
                    result.Add(ConvertLuaTableToDictionary(arrayIterator.Current as LuaTable));
                }
                else
                {
                    result.Add(arrayIterator.Current);
                    KSSyncLogger.Instance.LogInfo("item in list is not of type luatable" + arrayIterator.Current.ToString());
                }
            }

            return result;
        }
    }
}
