/*
 * Configuration for a persistor with type code 1 that exposes two optional integer limits backed
 * by entries in its property bag.
 */
using System;
using System.Collections.Generic;
using IxsaRix.LogUtils;

namespace IxsaRix.UserHelperClasses
{
    public class FilePersistorConfig : IPersistor
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public int Type
        {
            get { return 1; }
        }

        public int? MaxNumberOfLogFiles
        {
            get
            {
                if (!_properties.ContainsKey("maxNumberOfLogFiles"))
                {
                    return null;
                }
                // Unboxing cast: the stored object must be a boxed int or null, so an entry added
                // through Properties as a long or string throws InvalidCastException.
                return (int?) _properties["maxNumberOfLogFiles"];
            }
            set
            {
                // Storing null keeps the key present, and the getter then returns null just as for
                // a missing key.
                DictionaryUtils.AddOrUpdateDictionary(_properties, "maxNumberOfLogFiles", value);
            }
        }

        public int? MaxFileSize
        {
            get
            {
                if (!_properties.ContainsKey("maxFileSize"))
                {
                    return null;
                }
                return (int?) _properties["maxFileSize"];
            }
            set
            {
                DictionaryUtils.AddOrUpdateDictionary(_properties, "maxFileSize", value);
            }
        }
    }
}
