/*
 * Data-contract shape of a batch context, mapping the JSON keys bdelta and batchid to two strings.
 */
using System.Runtime.Serialization;

namespace OfflineObjects.RequestResponseMetadata
{
    [DataContract]
	internal class KSBatchContext
	{
		[DataMember(Name = "bdelta")]
		internal string BatchDelta { get; set; }
	
		[DataMember(Name = "batchid")]
		internal string BatchId { get; set; }
	}
}
