/*
 * Holds the timing and count figures for one sync batch and renders them either as readable text
 * for logs or as a string-keyed dictionary. The tasks fill the fields through KSStatsUtils, and
 * the committer tasks hand the finished batch to the session's KSSyncStats.
 */
using System;
using System.Collections.Generic;

namespace OfflineObjects.Stats
{
    /// <summary>
    /// The Batch can be in either Upload or Download mode.
    /// </summary>
    class KSSyncBatch
    {
        internal uint NumberOfRecords { get; set; }
        internal ulong RequestCreationTime { get; set; }
        internal ulong NetworkDurationTime { get; set; }
        internal ulong ResponseParsingTime { get; set; }
        internal ulong SDKObjectCreationTime { get; set; }
        internal ulong DataPersistenceTime { get; set; }
        internal uint BatchNumber { get; set; }
        /// <summary>
        /// Stored as a byte rather than a bool, so both ToString and ToDictionary show it as a
        /// number.
        /// </summary>
        internal byte IsLastBatch { get; set; }

        public override string ToString()
        {
            return "  Number of Records : " + NumberOfRecords
                   + " \n  Request Creation Time : " + RequestCreationTime
                   + " \n  Network Duration : " + NetworkDurationTime
                   + " \n  SDK Object Creation Time : " + SDKObjectCreationTime
                   + " \n  Response Parsing Time : " + ResponseParsingTime
                   + " \n  Data Persisting Time : " + DataPersistenceTime
                   + " \n  Batch Number : " + BatchNumber
                   + " \n  IsLastBatch : " + IsLastBatch
                    + " \n";
        }

        /// <summary>
        /// Each unsigned field is cast to a signed int or long before boxing, so readers of the
        /// dictionary get signed values. "sdkObjectCreationTime" is added only when
        /// skipNonEndUserStatsDetails is false; all the other keys are always present.
        /// </summary>
        internal Dictionary<string, object> ToDictionary(bool skipNonEndUserStatsDetails)
        {
            Dictionary<string, object> batchStats = new Dictionary<string, object>();
            batchStats.Add("numberOfRecords", (int)NumberOfRecords);
            batchStats.Add("requestCreationTime", (double)(long)RequestCreationTime);
            batchStats.Add("networkDurationTime", (long)NetworkDurationTime);
            batchStats.Add("responseParsingTime", (long)ResponseParsingTime);
            batchStats.Add("dataPersistanceTime", (long)DataPersistenceTime);
            batchStats.Add("batchNumber", (int)BatchNumber);
            batchStats.Add("isLastBatch", (int)IsLastBatch);
            if (!skipNonEndUserStatsDetails)
            {
                batchStats.Add("sdkObjectCreationTime", (double)(long)SDKObjectCreationTime);

            }
            return batchStats;
        }

    }
}
