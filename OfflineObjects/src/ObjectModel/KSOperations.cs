/*
 * Builds a lookup from operation type to parsed operation object out of an operations JSON object,
 * using each KSObjectOperationType value's string form as the JSON key. Get entries are parsed
 * from their JSON alone. Every other type is kept only when it carries an "actions" array, and is
 * parsed together with the forward and reverse hierarchy dependency dictionaries and the root
 * object name. Callers then fetch one operation by type, getting null when it is absent, or list
 * the stored types as the allowed operations.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

using System;
using SDKCommons.CommonUtility;
using OfflineObjects.MetadataParser.Constants;
using OfflineObjects.Constants;

namespace OfflineObjects.ObjectModel
{
    internal class KSOperations
    {
        /// <summary>
        /// Holds one parsed operation per type; its keys are exactly what GetAllowedOperations
        /// reports.
        /// </summary>
        Dictionary<KSObjectOperationType, KSOperationObject> operationsDictionary;

        internal string HierarchyRootObjectName { get; private set; }

        public KSOperations(JObject operationsJson, Dictionary<string, List<string>> forwardHierarchicalDependencyDictionary,
                            Dictionary<string, List<string>> reverseHierarchicalDependencyDictionary, string rootObjectName)
        {
            // Created before the null check, so a null operations JSON leaves an empty map:
            // lookups return null and no operation is allowed.
            operationsDictionary = new Dictionary<KSObjectOperationType, KSOperationObject>();
            HierarchyRootObjectName = rootObjectName;

            if (operationsJson == null)
                return;

            foreach (KSObjectOperationType operationType in Enum.GetValues(typeof(KSObjectOperationType)))
            {
                JObject operationJson = operationsJson.Value<JObject>(KSStringEnum.GetStringValue(operationType));

                if (operationJson == null)
                    continue;

                // Get is accepted without an "actions" array; every other type lacking one is
                // silently skipped and so is not allowed.
                if (operationType == KSObjectOperationType.Get)
                {
                    SetOperationObjectByType(KSObjectOperationType.Get, new KSOperationObject(operationJson));
                }
                else if (operationJson.Value<JArray>("actions") != null)
                {
                    SetOperationObjectByType(operationType, new KSOperationObject(operationJson,forwardHierarchicalDependencyDictionary,
                                                reverseHierarchicalDependencyDictionary, rootObjectName));
                }
            }
        }

        internal KSOperationObject GetOperationObjectByType(KSObjectOperationType ksObjectOperationType)
        {
            KSOperationObject operationsObject = null;

            // TryGetValue sets the out value to null when the type is missing, so a missing
            // operation is reported as null.
            operationsDictionary.TryGetValue(ksObjectOperationType, out operationsObject);

            return operationsObject;
        }

        private void SetOperationObjectByType(KSObjectOperationType ksObjectOperationType, KSOperationObject operationObject)
        {
            // The constructor visits each enum value once, so each key is set at most once during
            // construction.
            operationsDictionary.AddOrUpdateDictionary(ksObjectOperationType,operationObject);
        }

        public ICollection<KSObjectOperationType> GetAllowedOperations()
        {
            // Returns the dictionary's live key collection rather than a copy.
            return operationsDictionary.Keys;
        }
    };
}
