/*
 * Sorts object records in place by the integer stored under their replaysequencenumber key,
 * ascending.
 */
using System;
using System.Collections.Generic;
using OfflineObjects.GenericObject;
using SDKCommons.CommonUtility;

namespace OfflineObjects.Utils
{
    internal class KSSortingUtils
    {
        private static int GetReplaySequenceNumberForRecord(KSSDKObjectRecord record)
        {
            // -1 is the rank for a missing key, so records without a number sort before all
            // numbered ones.
            int num = -1;
            object obj;
            if (DictionaryUtility.TryGetValue(record.Data, "replaysequencenumber", out obj))
            {
                if (!int.TryParse(obj.ToString(), out num))
                {
                    num = -1;
                }
                // Unparsable text and negative numbers also fall back to -1, so "abc" and "-5"
                // rank like an absent key.
                if (num < 0)
                {
                    num = -1;
                }
            }
            return num;
        }

        internal static List<KSSDKObjectRecord> SortKSSDKRecordsByReplaySequenceNumber(List<KSSDKObjectRecord> objectRecords)
        {
            List<KSSDKObjectRecord> result = objectRecords;
            if (objectRecords != null && objectRecords.Count > 1)
            {
                // The caller's own list is reordered and returned, and List.Sort is not stable.
                // Numbers 3, none, 1 become none, 1, 3.
                result.Sort((KSSDKObjectRecord x, KSSDKObjectRecord y) => GetReplaySequenceNumberForRecord(x).CompareTo(GetReplaySequenceNumberForRecord(y)));
            }
            return result;
        }
    }
}
