using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SDKCommons.Logger;

namespace SDKCommons.CommonUtility
{
    public static class DictionaryUtility
    {

        /// <summary>
        /// One shared lock for all dictionaries; it serialises only calls through this class, not
        /// other access to the same dictionary.
        /// </summary>
        static object Lock = new object();

        /// <summary>
        /// This method will try to add the entry with given key and value to dictionary. If key exists, the value against key is updated.
        /// </summary>
        /// <typeparam name="T1">TKey</typeparam>
        /// <typeparam name="T2">TValue</typeparam>
        /// <param name="dictionary">Dictionary</param>
        /// <param name="key">Key</param>
        /// <param name="value">Value</param>
        public static void AddOrUpdateDictionary<T1, T2>(this IDictionary<T1, T2> dictionary, T1 key, T2 value)
        {
            lock (Lock)
            {
                if (dictionary.ContainsKey(key))
                {
                    dictionary[key] = value;
                }
                else
                {
                    dictionary.Add(key, value);
                }
            }
        }

        /// <summary>
        /// This method will merge dictionary entries from other dictionary, i.e., add entries if key doesn't exist else it will update values for given keys
        /// </summary>
        /// <typeparam name="T1">TKey</typeparam>
        /// <typeparam name="T2">TValue</typeparam>
        /// <param name="targetDictionary">Dictionary to be merged into</param>
        /// <param name="otherDictionary">Other Dictionary that has to be merged</param>
        public static void MergeDictionary<T1, T2>(this IDictionary<T1, T2> targetDictionary, IDictionary<T1, T2> otherDictionary)
        {
            lock(Lock)
            {
                if (otherDictionary != null)
                {
                    foreach (T1 key in otherDictionary.Keys)
                    {
                        if (targetDictionary.ContainsKey(key))
                        {
                            targetDictionary[key] = otherDictionary[key];
                        }
                        else
                        {
                            targetDictionary.Add(key, otherDictionary[key]);
                        }
                    }
                }
            }
        }

        public static bool IsNonEmptyDictionary(this Object dictionary)
        {
            // Accepts any non-generic IDictionary; a generic dictionary not implementing
            // IDictionary counts as empty.
            return dictionary != null && (dictionary is IDictionary) && (dictionary as IDictionary).Count > 0;
        }

        /// <summary>
        /// Safely returns the U Type value against T type key in dictionary passed
        /// </summary>
        /// <typeparam name="T">Type of the key</typeparam>
        /// <typeparam name="U">Type of the value</typeparam>
        /// <param name="dictionary">Dictionary containing key-value pair</param>
        /// <param name="key">Key for the value to be found in dictionary</param>
        public static U GetValueForKey<T, U>(this IDictionary<T, U> dictionary, T key)
        {
            try
            {
                dictionary.TryGetValue(key, out U value);
                return value;

            }
            catch (ArgumentNullException anx)
            {

                throw anx;
            }
        }

        /// <summary>
        /// Returns defaultValue if the key is not present, or the mapped value is not parsed to return a boolean
        /// </summary>
        /// <param name="options">Dictionary containing option key-value pairs</param>
        /// <param name="key">Key for the value</param>
        /// <param name="defaultValue">Default value to be returned incase of failed parsing</param>
        /// <returns>Value for the key as boolean</returns>
        public static bool GetOptionValueOrDefaultForGivenKey(
            IDictionary<string, object> options, string key, bool defaultValue)
        {
            var actualValue = defaultValue;
            if (options != null && options.ContainsKey(key))
            {
                try
                {
                    // Parses through ToString, so true, "True" and "true" all work; a null value
                    // or unparseable text yields defaultValue.
                    actualValue = bool.Parse(options[key].ToString());
                }
                catch
                {
                    actualValue = defaultValue;
                }
            }
            return actualValue;
        }

        /// <summary>
        /// Returns false for a missing key, a null value, or a value not castable to U; failures
        /// are logged, never thrown.
        /// </summary>
        public static bool TryGetValue<T, U>(IDictionary dictionary, T key, out U value)
        {
            bool valueExists = false;
            value = default(U);
            try
            {
                if (null != dictionary && dictionary.Contains(key))
                {
                    // A direct cast, so a boxed int cannot be read as long.
                    value = (U)dictionary[key];
                    valueExists = value != null;
                }
                else
                {
                    LoggerUtility.Instance.LogInfo($"Trying to get value for key {key} on null dictionary or the key doesn't exist");
                }
            }
            catch (ArgumentNullException)
            {
                LoggerUtility.Instance.LogError($"Null key passed for dictionary");
            }
            catch (Exception e)
            {
                LoggerUtility.Instance.LogError($"Exception occured {e.Message} while getting value for key {key}");
            }
            return valueExists;

        }


        /// <summary>
        /// Tries to return the value association with key if JObject is not null and key exists
        /// </summary>
        /// <param name="jObject">JObject on which to perform look up</param>
        /// <param name="key">Key for which to perform look up</param>
        /// <param name="value">Value associated with key in case of successful look up</param>
        /// <returns>Flag indicating whether the value was found for given key</returns>
        public static bool TryGetValue(JObject jObject, string key, out JToken value)
        {
            bool valueExists = false;
            value = null;
            if (null != jObject && jObject.TryGetValue(key, out JToken jToken))
            {
                valueExists = (value = jToken) != null;
            }
            else
            {
                LoggerUtility.Instance.LogInfo($"Trying to get value for key {key} on null JObject or the key doesn't exist");
            }
            return valueExists;
        }
    }

}
