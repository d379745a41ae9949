/*
 * Mutable state for a hierarchical pass: a pass counter, a lookup from replay sequence numbers to
 * flags, and pending records keyed by integer.
 */
using OfflineObjects.GenericObject;
using System.Collections.Generic;


namespace OfflineObjects.RequestResponseMetadata
{
	internal class KSHierarchyContext
	{
		internal int PassCount { get; set; }
		internal Dictionary<int, bool> ReplaySequenceLookupDictionary { get; set; } = new Dictionary<int, bool>();
        internal  Dictionary<int, KSSDKObjectRecord> PendingRecords { get; set; } = new Dictionary<int, KSSDKObjectRecord>();

	}
}
