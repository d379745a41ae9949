/*
 * Configuration for a persistor identified by type code 2, holding its settings in a property bag
 * that callers fill directly.
 */
using System;
using System.Collections.Generic;

namespace IxsaRix.UserHelperClasses
{
    public class ConsolePersistorConfig : IPersistor
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public int Type
        {
            get { return 2; }
        }
    }
}
