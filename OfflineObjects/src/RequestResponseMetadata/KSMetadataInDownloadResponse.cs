/*
 * Data-contract shape of the _metadata block in a download response, carrying record, updated and
 * deleted counts as integers.
 */
using System.Runtime.Serialization;

namespace OfflineObjects.RequestResponseMetadata
{
	[DataContract]
	internal class KSMetadataInDownloadResponse
	{
		[DataMember(Name = "recordCount")]
		internal int RecordCount { get; set; }

		[DataMember(Name = "updatedRecords")]
		internal int UpdatedRecords { get; set; }

		[DataMember(Name = "deletedRecords")]
		internal int DeletedRecords { get; set; }
	}
}
