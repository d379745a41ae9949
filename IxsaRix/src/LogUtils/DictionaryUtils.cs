/*
 * Generic dictionary helpers for upsert, lookup with default, merge, emptiness check and typed
 * retrieval. The IDictionary overload of upsert and the merge share one static lock, so they
 * serialize against each other across all dictionaries; the Dictionary overloads of upsert and
 * lookup take no lock. Typed retrieval logs and returns false rather than throwing for missing
 * keys, null keys, null values or failed casts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IxsaRix.Constants;
using IxsaRix.LoggerExceptions;

namespace IxsaRix.LogUtils
{
    public static class DictionaryUtils
    {
        #region Private Members

        /// <summary>
        /// Single lock shared by every dictionary passed in, not one per dictionary.
        /// </summary>
        private static object Lock = new object();

        #endregion

        #region Common Methods

        /// <summary>
        /// Callers passing a concrete Dictionary bind to this overload rather than the IDictionary
        /// one, so this write is not serialized by Lock.
        /// </summary>
        public static void AddOrUpdateDictionary<T1, T2>(Dictionary<T1, T2> dictionary, T1 key, T2 value)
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

        public static T2 GetKeyFromDictionary<T1, T2>(Dictionary<T1, T2> dictionary, T1 key)
        {
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            // Absent keys yield default(T2), which for reference or nullable types cannot be told
            // apart from a stored null.
            return default(T2);
        }

        /// <summary>
        /// Adds or updates keyValue pair to dictionary
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void AddOrUpdateDictionary<T1, T2>(IDictionary<T1, T2> dictionary, T1 key, T2 value)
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
        /// Merges otherdictionary to target dictionary
        /// </summary>
        /// <param name="targetDictionary"></param>
        /// <param name="otherDictionary"></param>
        public static void MergeDictionary<T1, T2>(IDictionary<T1, T2> targetDictionary, IDictionary<T1, T2> otherDictionary)
        {
            lock (Lock)
            {
                // A null source does nothing; on duplicate keys the source wins, e.g. target {a:1}
                // merged with {a:2, b:3} becomes {a:2, b:3}.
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

        /// <summary>
        /// Verifies if the input dictionary is null or has 0 key/value pair
        /// </summary>
        /// <param name="dictionary"></param>
        /// <returns></returns>
        public static bool IsNonEmptyDictionary(object dictionary)
        {
            // Only objects implementing the non-generic IDictionary count; Dictionary<K,V> does.
            return (dictionary != null && dictionary is IDictionary && (dictionary as IDictionary).Count > 0) ? true : false;
        }

        public static bool GetOptionValueOrDefaultForGivenKey(IDictionary<string, object> options, string key, bool defaultValue)
        {
            bool actualValue = defaultValue;

            if (options != null && options.ContainsKey(key))
            {
                try
                {
                    // Boolean.Parse ignores case and surrounding whitespace; text such as "yes",
                    // or a null value whose ToString throws, falls back to defaultValue.
                    actualValue = Boolean.Parse(options[key].ToString());
                }
                catch
                {
                    actualValue = defaultValue;
                }
            }

            return actualValue;
        }

        public static bool TryGetValue<T,U>(IDictionary dictionary, T key, out U value)
        {
            bool success = false;
            value = default(U);
            try
            {
                if (dictionary != null && dictionary.Contains(key))
                {
                    // A value of the wrong type throws InvalidCastException, caught below, leaving
                    // value at default(U); a stored null leaves success false.
                    value = (U)dictionary[key];
                    if (value != null)
                    {
                        success = true;
                    }
                }
                else
                {
                    LoggerUtils.Log("Trying to get value for key " + key +
                                    " on null dictionary or the key doesn't exist");
                }
            }
            catch (ArgumentNullException)
            {
                LoggerUtils.Log("Null key passed for dictionary");
            }
            catch (Exception e)
            {
                LoggerUtils.Log("Exception occured " + e.Message + " while getting value for key " + key);
            }
            return success;

        }

        #endregion


    }
}
