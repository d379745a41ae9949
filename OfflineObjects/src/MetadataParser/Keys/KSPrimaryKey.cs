/*
 * Represents a primary key as its list of key names plus the matching entries taken from an
 * attribute map, stored in key-name order. Names without an entry are logged and skipped, so
 * Attributes can hold fewer items than KeyNames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using SDKCommons.CommonUtility;

namespace OfflineObjects.MetadataParser.Keys
{
    class KSPrimaryKey
    {
        /// <summary>
        /// Maps each key name found in the attribute map to its attribute info; it is filled only
        /// by Initialize.
        /// </summary>
        OrderedDictionary attributes = null;

        internal List<String> KeyNames {
            get;
            private set;
        }

        internal ICollection Attributes { get { return attributes.Values; } }

        /// <summary>
        /// A name repeated in keyNames makes OrderedDictionary.Add throw ArgumentException.
        /// </summary>
        void Initialize(List<String> keyNames, OrderedDictionary attributesMap) {
            attributes = new OrderedDictionary();
            foreach(String keyName in keyNames) {
                Object attributeInfo;
                if (DictionaryUtility.TryGetValue<String, Object>(attributesMap, keyName, out attributeInfo)) {
                    attributes.Add(keyName, attributeInfo);
                } else {
                    OfflineObjects.Logger.KSSyncLogger.Instance.LogInfo("Attributes dictionary doesn't contain attribute with key "+keyName, "KSPrimaryKey.cs", "Initialize");
                }
            }
        }

        internal KSPrimaryKey(List<String> keyNames, OrderedDictionary attributesMap) {
            // The caller's list is stored as it is, so later changes to it show through KeyNames
            // but not through Attributes.
            KeyNames=keyNames;
            Initialize(this.KeyNames, attributesMap);
        }
    }
}
