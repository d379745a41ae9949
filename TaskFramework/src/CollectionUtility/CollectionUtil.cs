/*
 * Provides two locked helpers that insert or overwrite Dictionary entries, plus read-only wrappers
 * over a Dictionary and a List. The wrappers keep a reference to the collection passed in rather
 * than copying it, so changes made to that collection elsewhere show through every read. Reads are
 * forwarded to the wrapped collection. Every mutating member of the dictionary wrapper throws
 * InvalidOperationException, and the list wrapper has no mutators. GetShallowCopy and
 * GetMutableCopy return new containers that callers may change freely.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CollectionUtility
{
    public static class DictionaryUtil
    {
        /// <summary>
        /// One static lock shared by both helpers for every dictionary they touch, so calls through
        /// them run one at a time even on unrelated dictionaries; code that uses a dictionary
        /// directly does not take it.
        /// </summary>
        private static Object Lock = new Object();

        /// <summary>
        /// The key check and the write happen under the lock, so two helper calls cannot both see
        /// the key as missing and both call Add, which would throw on the second.
        /// </summary>
        public static void AddOrUpdateDictionary<T1, T2>(this Dictionary<T1, T2> dictionary, T1 key, T2 value)
        {
            lock (Lock)
            {
                if (dictionary.ContainsKey(key))
                {
                    dictionary[key] = value;
                    return;
                }
                dictionary.Add(key, value);
            }
        }

        /// <summary>
        /// Copies every entry of otherDictionary into targetDictionary, and otherDictionary wins on
        /// duplicate keys: target {a:1} merged with {a:2, b:3} becomes {a:2, b:3}. otherDictionary
        /// itself is only read.
        /// </summary>
        public static void MergeDictionary<T1, T2>(Dictionary<T1, T2> targetDictionary, Dictionary<T1, T2> otherDictionary)
        {
            lock (Lock)
            {
                foreach (T1 key in otherDictionary.Keys)
                {
                    if (targetDictionary.ContainsKey(key))
                    {
                        targetDictionary[key] = otherDictionary[key];
                        continue;
                    }
                    targetDictionary.Add(key, otherDictionary[key]);
                }
            }
        }
    }

    public sealed class ReadOnlyDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ICollection<KeyValuePair<TKey, TValue>>, IEnumerable<KeyValuePair<TKey, TValue>>, IEnumerable
    {
        private System.Collections.Generic.Dictionary<TKey, TValue> originalDictionary;

        public int Count
        {
            get
            {
                return this.originalDictionary.Count;
            }
        }

        ICollection<TKey> IDictionary<TKey, TValue>.Keys
        {
            get
            {
                return this.originalDictionary.Keys;
            }
        }

        ICollection<TValue> IDictionary<TKey, TValue>.Values
        {
            get
            {
                return this.originalDictionary.Values;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                return this.originalDictionary[key];
            }
        }

        /// <summary>
        /// Explicit IDictionary indexer, so callers holding the interface can still read while any
        /// write through it throws; the public indexer above is get-only.
        /// </summary>
        TValue IDictionary<TKey, TValue>.this[TKey key]
        {
            get
            {
                return this.originalDictionary[key];
            }
            set
            {
                throw new InvalidOperationException("Setting of value not allowed in ReadOnlyDictionary");
            }
        }

        /// <summary>
        /// Stores the given dictionary by reference without copying it, so whoever holds that
        /// dictionary can still change what this wrapper shows.
        /// </summary>
        public ReadOnlyDictionary(System.Collections.Generic.Dictionary<TKey, TValue> dictionary)
        {
            this.originalDictionary = dictionary;
        }

        public bool ContainsKey(TKey key)
        {
            return this.originalDictionary.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return this.originalDictionary.GetEnumerator();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return this.originalDictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// Builds a new Dictionary from the wrapped entries; adding or removing keys on it leaves
        /// the wrapper untouched, but reference-type values are the same objects.
        /// </summary>
        public System.Collections.Generic.Dictionary<TKey, TValue> GetShallowCopy()
        {
            return new System.Collections.Generic.Dictionary<TKey, TValue>((IDictionary<TKey, TValue>)this.originalDictionary);
        }

        public void Add(TKey key, TValue value)
        {
            throw new InvalidOperationException("Add operation not allowed on ReadOnlyDictionary");
        }

        public bool Remove(TKey key)
        {
            throw new InvalidOperationException("Remove operation not allowed on ReadOnlyDictionary");
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            throw new InvalidOperationException("Add operation not allowed on ReadOnlyDictionary");
        }

        public void Clear()
        {
            throw new InvalidOperationException("Clear operation not allowed on ReadOnlyDictionary");
        }

        /// <summary>
        /// Matches a pair only when the key is present and the stored value Equals the given value:
        /// with {a:1}, (a,1) is true and (a,2) is false.
        /// </summary>
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            if (this.originalDictionary.ContainsKey(item.Key))
            {
                return this.originalDictionary[item.Key].Equals(item.Value);
            }
            return false;
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)this.originalDictionary).CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            throw new InvalidOperationException("Remove operation not allowed on ReadOnlyDictionary");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.originalDictionary.GetEnumerator();
        }
    }

    public sealed class ReadOnlyList<T> : IReadOnlyList<T>, IEnumerable<T>, IEnumerable, IReadOnlyCollection<T>
    {
        private List<T> originalList;

        public T this[int index]
        {
            get
            {
                return this.originalList[index];
            }
        }

        public int Count
        {
            get
            {
                return this.originalList.Count;
            }
        }

        public ReadOnlyList(List<T> list)
        {
            this.originalList = list;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.originalList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.originalList.GetEnumerator();
        }

        /// <summary>
        /// Returns a new List with the same elements in the same order, separate from the wrapped
        /// list.
        /// </summary>
        public List<T> GetMutableCopy()
        {
            return new List<T>(this.originalList);
        }
    }
}
