using System.Collections.Generic;
using OfflineObjects.Constants;

namespace OfflineObjects.GenericObject
{
    /// <summary>
    /// Sync state for one record, reached through the wrapper properties of KSSDKObjectRecord.
    /// </summary>
    class KSSDKObjectRecordMetadata
    {
        /// <summary>
        /// Action related to Record
        /// </summary>
        internal KSSDKObjectRecordAction Action { get; set; }

        /// <summary>
        /// Checksum for fields
        /// </summary>
        internal string Checksum { get; set; }

        /// <summary>
        /// Identifier of records
        /// </summary>
        internal int RowId { get; set; }

        internal string ErrorMessage { get; set; }

        internal int OpStatus { get; set; }

        internal bool IgnoreOfflineDuplicates { get; set; }

        /// <summary>
        /// Starts as an empty list so errors can be appended without a null check.
        /// </summary>
        internal List<string> IntermediateErrors { get; set; }= new List<string>();
    }
}
