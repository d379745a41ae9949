/*
 * Holds one object's entry in a download response as read through the data contract: its name, the
 * raw record JSON objects, the response metadata, and the status and error fields. The DataMember
 * names are the JSON keys, so renaming them changes what is read.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using OfflineObjects.Interfaces.Metadata;

namespace OfflineObjects.RequestResponseMetadata
{
    [DataContract]
    internal class KSObjectsInOSDownloadResponse
    {

        [DataMember(Name = "name")]
        internal string Name { get; set; }

        [DataMember(Name = "records")]
        internal List<JObject> Records { get; set; }

        [DataMember(Name = "_metadata")]
        internal KSMetadataInDownloadResponse Metadata { get; set; }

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
