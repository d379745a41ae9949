/*
 * Builds and runs the SQL for an object service's row in the meta info table: an insert with
 * starting counters, a select that returns the first matching row, and an update with
 * caller-supplied values. Query text comes from KSSQLQueryCreator and execution goes through
 * KSSyncDatabaseHelper.
 */
using System.Collections.Generic;
using SDKCommons.CommonUtility;
using OfflineObjects.MetadataParser;
using OfflineObjects.Database;
using OfflineObjects.Logger;

namespace OfflineObjects.Setup.Utils
{
    internal class KSMetaInfoUtils
    {
        // For the given objectservice, return metainfo table insert query
        internal static string GetMetaInfoTableInsertQueryForObjectService(string objectServiceName)
        {
			// A new service starts with uploadsessionno and replaysequencenumber at 0 and
			// lastgeneratedid at -1; filtervalue is not among the inserted columns.
			return KSSQLQueryCreator.GetInsertQueryForMetaInfoTable(
				new Dictionary<string, object>
				{
					{ "uploadsessionno", 0 },
					{ "replaysequencenumber", 0 },
					{ "lastgeneratedid", -1 },
					{ "scopename", objectServiceName }
				});
        }

        // For the given objectservice name, return metainfo values from database
        internal static Dictionary<string, object> GetMetaInfoForObjectServiceName(string objectServiceName)
        {
            List<Dictionary<string, object>> result = KSSyncDatabaseHelper.ExecuteSelectQuery(KSSQLQueryCreator.GetSelectQueryForMetaInfoTable(objectServiceName));
            Dictionary<string, object> metaInfo = null;
            // Only the first row is returned when several match, and null when none match, so
            // callers must check for null.
            if (result.Count > 0)
            {
                KSSyncLogger.Instance.LogDebug("Successfully fetched the metainfo for the object service : " + objectServiceName);
                metaInfo = result[0];
            }
            else
            {
                KSSyncLogger.Instance.LogWarning("MetaInfo not found for the object service : " + objectServiceName);
            }
            return metaInfo;
        }

        internal static void UpdateMetaInfoForObjectServiceName(string objectServiceName, Dictionary<string, object> metaInfo)
        {
            KSSyncDatabaseHelper.ExecuteQuery(KSSQLQueryCreator.GetUpdateQueryForMetaInfoTable(objectServiceName, metaInfo));
        }
    }
}
