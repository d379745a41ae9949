/*
 * Adds read-only download batch details to the base response metadata. Paging goes through
 * HasMoreRecords and the current and next batch ids. Record counts are split into created,
 * updated, partially updated and deleted, alongside the sync context and the conflict resolution
 * policy.
 */
using System;
using OfflineObjects.Constants;
using OfflineObjects.RequestResponseMetadata;

namespace OfflineObjects.Interfaces.Metadata
{
    abstract class IDownloadResponseMetadata : IBaseResponseMetadata
    {
        internal abstract bool HasMoreRecords { get; }

        internal abstract String BatchId { get; }

        internal abstract String NextBatchId { get; }

        internal abstract int TotalRecords { get; }

        internal abstract int RecordCount { get; }

        internal abstract int CreatedRecords { get; }

        internal abstract int UpdatedRecords { get; }

        internal abstract int PartiallyUpdatedRecords { get; }

        internal abstract int DeletedRecords { get; }

        internal abstract KSSyncContext SyncContext { get; }

        internal abstract KSSyncConflictResolutionPolicy ConflictResolutionPolicy { get; }
    }
}
