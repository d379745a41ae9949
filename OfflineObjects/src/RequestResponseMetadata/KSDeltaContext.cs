/*
 * Data-contract shape of a delta context: the delta and odatastring JSON keys as strings, plus a
 * nested batch context read from the bc key.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace OfflineObjects.RequestResponseMetadata
{
	[DataContract]
	internal class KSDeltaContext
	{
		[DataMember(Name = "delta")]
		public string Delta { get; set; }

		[DataMember(Name = "odatastring")]
		public string ODataString { get; set; }

		[DataMember(Name = "bc")]
		public KSBatchContext BatchContext { get; set; }
	}
}
