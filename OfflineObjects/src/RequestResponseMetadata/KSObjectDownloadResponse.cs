/*
 * Data-contract shape of a single-object download response: raw records as JObjects for later
 * parsing, the _metadata counts, the delta context, status codes and error text.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace OfflineObjects.RequestResponseMetadata
{
	[DataContract]
    internal class KSObjectDownloadResponse
    {
		[DataMember(Name = "records")]
		internal List<JObject> Records { get; set; }

		[DataMember(Name = "_metadata")]
		internal KSMetadataInDownloadResponse Metadata { get; set; }

		[DataMember(Name = "delta_context")]
		internal KSSyncContext SyncContext { get; set; }

		/// <summary>
		/// The paging flag arrives as a string, not a bool.
		/// </summary>
		[DataMember(Name = "hasMoreRecords")]
		internal string HasMoreRecords { get; set; }

		[DataMember(Name = "opstatus")]
		internal int OpStatus { get; set; }

		[DataMember(Name = "httpStatusCode")]
		internal int HttpStatusCode { get; set; }

		[DataMember(Name = "errcode")]
		internal string ErrorCode { get; set; }

		[DataMember(Name = "errmsg")]
		internal string ErrorMessage { get; set; }
    }
}
