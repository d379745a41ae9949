/*
 * Picks the upload request builder for a syncable object: a hierarchical builder when
 * KSMetadataUtils finds a hierarchy in the object, otherwise a flat builder. Either builder gets
 * the same object, batch stats and batch parameters.
 */
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Interfaces.PayloadBuilders;
using OfflineObjects.Logger;
using OfflineObjects.RequestBuilders;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Stats;

namespace OfflineObjects.Utils.Factory
{
    internal class KSUploadRequestBuilderFactory
    {
        internal static IUploadRequestBuilder GetUploadRequestFactory(ISyncableObject syncableObject, KSSyncBatch uploadStats, KSUploadBatchParams batchParams)
        {
            if (KSMetadataUtils.DoesHierarchyExistInSyncableObject(syncableObject))
            {
                return new KSHierarchicalRequestBuilder(syncableObject, uploadStats, batchParams);
            }
            // The flat fallback is logged at info level with the object's fully qualified name.
            KSSyncLogger.Instance.LogInfo("NO Hierarchy found in the sync object: " + syncableObject.FullyQualifiedName + ". So following flat upload strategy");
            return new KSFlatUploadRequestBuilder(syncableObject, uploadStats, batchParams);
        }
    }
}
