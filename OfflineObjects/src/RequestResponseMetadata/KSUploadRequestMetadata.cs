/*
 * Holds the envelope values of an upload request. The parameterless constructor gives an empty
 * session ID and checksum, no further records, an empty echo list, zero counts and no abort on
 * error; KSHierarchicalRequestBuilder copies this default into its checksum, sessionID,
 * hasMoreRecords, abortonError and _metadata fields, and the flat request builder passes it to the
 * payload helper.
 */
using System;
using System.Collections.Generic;

namespace OfflineObjects.RequestResponseMetadata
{
    class KSUploadRequestMetadata
    {
        internal KSUploadRequestMetadata() : this(string.Empty, false, string.Empty, new List<string>(), 0, 0, 0, 0, false) { }

        internal KSUploadRequestMetadata(String sessionID, bool hasMoreRecords, String checksum, List<String> echostring, Int32 totalNamespaces, Int32 totalObjects, Int32 totalRecords, Int32 recordCount, bool shouldAbortOnError)
        {
            this.SessionID = sessionID;
            this.HasMoreRecords = hasMoreRecords;
            this.Checksum = checksum;
            this.Echostring = echostring;
            this.TotalNamespaces = totalNamespaces;
            this.TotalObjects = totalObjects;
            this.TotalRecords = totalRecords;
            this.RecordCount = recordCount;
            this.ShouldAbortOnError = shouldAbortOnError;
        }

        internal String SessionID { get; set; }
        internal bool HasMoreRecords { get; set; }
        internal String Checksum { get; set; }
        internal List<String> Echostring { get; set; }
        internal Int32 TotalNamespaces { get; set; }
        internal Int32 TotalObjects { get; set; }
        internal Int32 TotalRecords { get; set; }
        internal Int32 RecordCount { get; set; }
        internal bool ShouldAbortOnError { get; set; }

    }
}
