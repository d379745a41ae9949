/*
 * Reads an array of action entries from metadata JSON and indexes each supported object under
 * every operation type its entry lists. While building each object it also records it as a child
 * of the hierarchy root in a forward map (root to children) and links it back to the root in a
 * reverse map (child to root). Both maps come from the caller and are changed in place, and the
 * same map instances are handed to every created operation object, so they share this state.
 * Lookups by operation type return the stored list itself, or null when nothing was registered for
 * that type.
 */
using Newtonsoft.Json.Linq;
using OfflineObjects.Constants;
using OfflineObjects.MetadataParser.Constants;
using SDKCommons.CommonUtility;
using System;
using System.Collections.Generic;

namespace OfflineObjects.ObjectModel
{
    internal class KSSupportedObjects
    {
        /// <summary>
        /// One object can appear under several operation types when its action entry lists several
        /// types, and the same instance is stored in each list.
        /// </summary>
        private Dictionary<KSObjectOperationType, List<KSOperationObject>> operationsDictionary;
        private Dictionary<string, List<string>> reverseHierarchicalDependencyDictionary;
        private Dictionary<string, List<string>> forwardHierarchicalDependencyDictionary;
        public string HierarchyRootObjectName { get; private set; }

        /// <summary>
        /// initilize the KSSupportedObjects class Operation objects for each Operation type and Hierarchy Root Object and Parent Object for each supported object
        /// </summary>
        /// <param name="actionsJsonArray"></param>
        /// <param name="forwardHierarchicalDependencyDictionary"></param>
        /// <param name="reverseHierarchicalDependencyDictionary"></param>
        /// <param name="rootObjectName"></param>
        internal KSSupportedObjects(JArray actionsJsonArray, Dictionary<string, List<string>> forwardHierarchicalDependencyDictionary, Dictionary<string, List<string>> reverseHierarchicalDependencyDictionary, string rootObjectName)
        {
            operationsDictionary = new Dictionary<KSObjectOperationType, List<KSOperationObject>>();
            HierarchyRootObjectName = rootObjectName;
            this.forwardHierarchicalDependencyDictionary = forwardHierarchicalDependencyDictionary;
            this.reverseHierarchicalDependencyDictionary = reverseHierarchicalDependencyDictionary;

            // With a null array nothing is registered, so every type lookup returns null.
            if (actionsJsonArray != null)
            {
                PopulateOperationObjects(actionsJsonArray);
            }
        }

        /// <summary>
        /// GetSupportedObjectsByType - Get the supported objects for an operation type
        /// </summary>
        /// <param name="ksObjectOperationType">Constants.KSObjectOperationType</param>
        /// <returns>List<KSOperationObject></returns>
        internal List<KSOperationObject> GetSupportedObjectsByType(KSObjectOperationType ksObjectOperationType)
        {
            List<KSOperationObject> kSOperationObjects = null;
            // TryGetValue leaves the out value null for an absent type; a found list is the live
            // one, so callers' changes to it show up here too.
            operationsDictionary.TryGetValue(ksObjectOperationType, out kSOperationObjects);
            return kSOperationObjects;
        }

        /// <summary>
        /// AddSupportedObjectsByType - Add a supported object for an operation type
        /// </summary>
        /// <param name="ksObjectOperationType"></param>
        /// <param name="operationObject"></param>
        private void AddSupportedObjectsByType(KSObjectOperationType ksObjectOperationType, KSOperationObject operationObject)
        {
            List<KSOperationObject> kSOperationObjects = GetSupportedObjectsByType(ksObjectOperationType);
            if (kSOperationObjects == null)
            {
                operationsDictionary[ksObjectOperationType] = new List<KSOperationObject> { operationObject };
                return;
            }

            kSOperationObjects.Add(operationObject);
            // This reassignment stores the same list reference the map already holds.
            operationsDictionary[ksObjectOperationType] = kSOperationObjects;
        }

        private void PopulateOperationObjects(JArray actionsJsonArray)
        {
            var actionsObjectCount = actionsJsonArray.Count;
            for (int i = 0; i < actionsObjectCount; i++)
            {
                JToken actionsObject = actionsJsonArray[i];
                // Each action entry needs both a "type" array and a "supportedObjects" array; a
                // missing "supportedObjects" key gives null, and reading Count on it throws.
                var types = actionsObject.Value<JArray>("type");
                var supportedObjectsArray = actionsObject.Value<JArray>("supportedObjects");
                var supportedObjectsCount = supportedObjectsArray.Count;

                for (int j = 0; j < supportedObjectsCount; j++)
                {
                    KSOperationObject operationObject = new KSOperationObject(supportedObjectsArray[j] as JObject, forwardHierarchicalDependencyDictionary, reverseHierarchicalDependencyDictionary, HierarchyRootObjectName);
                    // Dependencies are recorded once per object, before it is registered under
                    // each of the entry's types.
                    PushObjectDependenciesToDependencyDictionaries(operationObject);
                    var typesCount = types.Count;
                    for (int k = 0; k < typesCount; k++)
                    {
                        // Type strings match enum member names ignoring case; a string naming no
                        // member makes Enum.Parse throw ArgumentException.
                        AddSupportedObjectsByType((KSObjectOperationType)Enum.Parse(typeof(KSObjectOperationType), types[k].Value<string>(), true), operationObject);
                    }
                }
            }
        }

        private void PushObjectDependenciesToDependencyDictionaries(KSOperationObject operationObject)
        {
            // Example: object "B" under root "R" adds "R" to reverse["B"] and "B" to forward["R"].
            AddObjectDependenciesToDependencyDictionary(reverseHierarchicalDependencyDictionary, operationObject.Name, HierarchyRootObjectName);
            AddObjectDependenciesToDependencyDictionary(forwardHierarchicalDependencyDictionary, HierarchyRootObjectName, operationObject.Name);
        }

        private static void AddObjectDependenciesToDependencyDictionary(Dictionary<string, List<string>> dependencyDictionary, string key, string value)
        {
            List<string> dictValue = null;
            dependencyDictionary.TryGetValue(key, out dictValue);
            if (dictValue == null)
            {
                // Its root/parent, so its not in the dictionary.
                dictValue = new List<string>(KSConstants.CollectionDefaultCapacity);
            }
            // The Contains check keeps each list free of duplicates, so an object listed in
            // several action entries is recorded only once per map.
            if (!dictValue.Contains(value))
            {
                dictValue.Add(value);
            }
            // A newly created list exists only locally until this call writes it back under the
            // key.
            dependencyDictionary.AddOrUpdateDictionary(key, dictValue);
        }

    }
}
