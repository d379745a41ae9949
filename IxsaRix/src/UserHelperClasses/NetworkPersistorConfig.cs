/*
 * Configuration for a persistor with type code 4, exposing the endpoint URL, buffer size and a
 * mock flag as typed views over keys in its property bag.
 */
using System;
using System.Collections.Generic;
using IxsaRix.LogUtils;

namespace IxsaRix.UserHelperClasses
{
    public class NetworkPersistorConfig : IPersistor
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        public int Type
        {
            get { return 4; }
        }

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public string Url
        {
            get
            {
                if (!_properties.ContainsKey("URL"))
                {
                    return null;
                }
                // The cast requires the stored object to be a string or null; other types put in
                // through Properties throw InvalidCastException.
                return (string)_properties["URL"];
            }
            set
            {
                DictionaryUtils.AddOrUpdateDictionary(_properties, "URL", value);
            }
        }

        public int? BufferSize
        {
            get
            {
                if (!_properties.ContainsKey("maxBufferSize"))
                {
                    return null;
                }
                // Same unboxing rule: the entry must be a boxed int or null.
                return (int?) _properties["maxBufferSize"];
            }
            set
            {
                DictionaryUtils.AddOrUpdateDictionary(_properties, "maxBufferSize", value);
            }
        }

        public bool? ShouldMockNetworkCalls
        {
            get
            {
                if (!_properties.ContainsKey("mockNetworkCalls"))
                {
                    // Unlike the other getters, an absent key yields false rather than null; a key
                    // explicitly set to null still returns null.
                    return false;
                }
                return (bool?)_properties["mockNetworkCalls"];
            }
            set
            {
                DictionaryUtils.AddOrUpdateDictionary(_properties, "mockNetworkCalls", value);
            }
        }
    }
}
