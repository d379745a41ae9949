/*
 * Data-contract shape of an object service download response: one entry per object in Objects,
 * plus the shared delta context, status codes and a string paging flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OfflineObjects.RequestResponseMetadata
{
	[DataContract]
	internal class KSObjectServiceDownloadResponse
	{
		[DataMember(Name = "Objects")]
		internal List<KSObjectsInOSDownloadResponse> Objects { get; set; }

		[DataMember(Name = "delta_context")]
		internal KSSyncContext SyncContext { get; set; }

		[DataMember(Name = "opstatus")]
		internal int OpStatus { get; set; }

		[DataMember(Name = "httpStatusCode")]
		internal int HttpStatusCode { get; set; }

		[DataMember(Name = "hasMoreRecords")]
		internal string HasMoreRecords { get; set; }
	}
}
