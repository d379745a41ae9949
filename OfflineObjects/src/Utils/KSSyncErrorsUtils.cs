/*
 * Turns sync error messages into a list of dictionaries, one per message, each carrying the same
 * object service, object name, primary keys and opstatus plus its own errmsg. FormatSyncErrors
 * returns an empty list for null or empty input; otherwise GetSyncErrorsForObject builds the
 * shared fields once and copies them for each message.
 */
using System.Collections.Generic;
using OfflineObjects.Constants;
using SDKCommons.CommonUtility;

namespace OfflineObjects.Utils
{
    internal static class KSSyncErrorsUtils
    {
        private static List<Dictionary<string, object>> GetSyncErrorsForObject(string objectServiceName, string objectName, Dictionary<string, object> primaryKeyValueMap, int opstatus, List<string> errorMessages)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>(KSConstants.CollectionDefaultCapacity);
            if (objectServiceName != null)
            {
                dictionary.Add("objectService", objectServiceName);
            }
            if (objectName != null)
            {
                dictionary.Add("object", objectName);
            }
            // Primary keys are added only when the map has at least one entry, so an empty map
            // leaves the key out entirely.
            if (primaryKeyValueMap != null && primaryKeyValueMap.Count > 0)
            {
                dictionary.Add("primaryKeys", primaryKeyValueMap);
            }
            dictionary.Add("opstatus", opstatus);
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>(KSConstants.CollectionDefaultCapacity);
            if (errorMessages != null)
            {
                for (int i = 0; i < errorMessages.Count; i++)
                {
                    // Each entry is a shallow copy of the base map, so all entries share one
                    // primaryKeys dictionary. Two messages yield two maps that differ only in
                    // errmsg.
                    Dictionary<string, object> errorEntry = new Dictionary<string, object>(dictionary);
                    errorEntry.AddOrUpdateDictionary("errmsg", errorMessages[i]);
                    list.Add(errorEntry);
                }
            }
            return list;
        }

        internal static List<Dictionary<string, object>> FormatSyncErrors(string objectServiceName, List<string> errorMessageForGivenObject, Dictionary<string, object> primaryKeyValuePair, int opStatus, string objectName)
        {
            if (errorMessageForGivenObject != null && errorMessageForGivenObject.Count > 0)
            {
                return GetSyncErrorsForObject(objectServiceName, objectName, primaryKeyValuePair, opStatus, errorMessageForGivenObject);
            }
            return new List<Dictionary<string, object>>(0);
        }
    }
}
