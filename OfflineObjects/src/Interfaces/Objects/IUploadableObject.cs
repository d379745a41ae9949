/*
 * Contract for the upload side of sync: it picks the objects for a batch, builds the upload
 * request from batch stats, parameters and context, parses the response string, and hands the
 * uploaded objects their response metadata.
 */
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Stats;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Objects
{
    interface IUploadableObject : ICommonCapabilities
    {
        List<KSSDKObject> ObjectsToUpload(KSSyncBatch uploadStats, KSUploadBatchParams batchParams);
        void OnObjectsUpload(List<KSSDKObject> objects, KSUploadResponseMetadata responseMetadata);
        Dictionary<string, object> CreateUploadRequest(KSSyncBatch uploadStats, KSUploadBatchParams batchParams, Dictionary<string, object> context);
        Dictionary<string, object> ParseUploadResponse(string response);
    }
}
