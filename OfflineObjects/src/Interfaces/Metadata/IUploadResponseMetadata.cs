/*
 * Adds settable upload results to the base response metadata: a timestamp and counts of processed,
 * failed, successful and total records.
 */
using System;

namespace OfflineObjects.Interfaces.Metadata
{
    abstract class IUploadResponseMetadata : IBaseResponseMetadata
    {
        internal abstract String Timestamp { get; set; }

        internal abstract int ProcessCount { get; set; }

        internal abstract int FailureCount { get; set; }

        internal abstract int SuccessCount { get; set; }

        internal abstract int RecordCount { get; set; }
    }
}
