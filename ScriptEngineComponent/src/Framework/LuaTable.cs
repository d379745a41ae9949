using System.Collections;
using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// A script object or array as native code sees it: a hash part (string keys) and an array part
    /// (indexed from 0). Script nulls inside a table are LuaNil.
    /// </summary>
    public class LuaTable
    {
        private readonly Dictionary<object, object> hashPart = new Dictionary<object, object>();
        private readonly List<object> arrayPart = new List<object>();
        private readonly bool isArray;

        public LuaTable()
        {
        }

        public LuaTable(bool isArray)
        {
            this.isArray = isArray;
        }

        /// <summary>
        /// An int key inside the array part (or just after its end) sets that element; any other key
        /// sets the hash part.
        /// </summary>
        public void setTable(object key, object value)
        {
            if (key is int index && index >= 0 && index <= arrayPart.Count)
            {
                if (index == arrayPart.Count)
                {
                    arrayPart.Add(value);
                }
                else
                {
                    arrayPart[index] = value;
                }
                return;
            }
            hashPart[key] = value;
        }

        public void Add(object value)
        {
            arrayPart.Add(value);
        }

        public void Remove(string key)
        {
            hashPart.Remove(key);
        }

        /// <summary>
        /// Null for a missing key.
        /// </summary>
        public object this[object key]
        {
            get
            {
                if (key is int index && index >= 0 && index < arrayPart.Count)
                {
                    return arrayPart[index];
                }
                object value;
                return key != null && hashPart.TryGetValue(key, out value) ? value : null;
            }
        }

        public ICollection<object> hashKeys
        {
            get { return hashPart.Keys; }
        }

        public int getLength()
        {
            return arrayPart.Count;
        }

        public bool GetIsArray()
        {
            return isArray || (arrayPart.Count > 0 && hashPart.Count == 0);
        }

        public IDictionaryEnumerator getHashEnumerator()
        {
            return ((IDictionary)hashPart).GetEnumerator();
        }

        /// <summary>
        /// Walks the array as Lua numbers it: slot 0 comes first and is always empty (LuaNil), the
        /// elements follow from slot 1.
        /// </summary>
        public IEnumerator getArrayEnumerator()
        {
            List<object> slots = new List<object>(arrayPart.Count + 1);
            slots.Add(LuaNil.Instance);
            slots.AddRange(arrayPart);
            return slots.GetEnumerator();
        }

        internal IList<object> ArrayPart
        {
            get { return arrayPart; }
        }

        internal IDictionary<object, object> HashPart
        {
            get { return hashPart; }
        }

        public override string ToString()
        {
            return BaseAPI.LuaTableToJSON(this);
        }
    }
}
