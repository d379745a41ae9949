/*
 * Describes one operation from metadata JSON in two forms: one reads "name" and "actions" and
 * builds KSSupportedObjects from the dependency maps and root object name, while the other reads
 * only "name" and "$expand".
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace OfflineObjects.ObjectModel
{
    internal class KSOperationObject
    {
        internal string Name { get; private set; }

        internal string RootObjectName { get; private set; }

        internal KSSupportedObjects SupportedObjects { get; private set; }

        internal string DollarExpandValue { get; private set; }

        /// <summary>
        /// A null JSON leaves every property null; a missing "actions" array leaves
        /// SupportedObjects null while Name and RootObjectName are still set.
        /// </summary>
        public KSOperationObject(JObject operationsObjectJson, Dictionary<string, List<string>> forwardHierarchicalDependencyDictionary,
            Dictionary<string, List<string>> reverseHierarchicalDependencyDictionary, string rootObjectName)
        {
            if (operationsObjectJson != null)
            {
                RootObjectName = rootObjectName;
                Name = operationsObjectJson.Value<string>("name");
                JArray supportedObjetcsJson = operationsObjectJson.Value<JArray>("actions");
                if (supportedObjetcsJson != null)
                {
                    SupportedObjects = new KSSupportedObjects(supportedObjetcsJson, forwardHierarchicalDependencyDictionary,
                    reverseHierarchicalDependencyDictionary, RootObjectName);
                }
            }
        }

        /// <summary>
        /// RootObjectName and SupportedObjects are never set here; a null JSON leaves every
        /// property null, and missing keys give null values.
        /// </summary>
        public KSOperationObject(JObject operationsObjectJson)
        {
            if (operationsObjectJson != null)
            {
                Name = operationsObjectJson.Value<string>("name");
                DollarExpandValue = operationsObjectJson.Value<string>("$expand");
            }
        }
    }
}
