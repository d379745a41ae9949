/*
 * Wraps one KSSyncStats object and turns it into a dictionary by passing the call straight
 * through.
 */
using System.Collections.Generic;

namespace OfflineObjects.Stats
{
    class KSStats
    {
        internal KSSyncStats SyncStats { get; set; }

        internal Dictionary<string, object> ToDictionary(bool skipNonEndUserStatsDetails)
        {
            return SyncStats.ToDictionary(skipNonEndUserStatsDetails);
        }
    }
}
