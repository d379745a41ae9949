/*
 * Contract for objects that collect KSSDKObject records to persist and can clear that list, with
 * separate calls for persisting download changes and upload-response updates.
 */
using OfflineObjects.GenericObject;
using OfflineObjects.RequestResponseMetadata;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Objects
{
    interface IPersistableObject
    {
        List<KSSDKObject> ObjectsToPersist { get; }
        void ClearObjectsToPersist();
        void PersistDownloadChangesWithDeltaContext(KSSyncContext syncContext);
        void PersistUpdatesFromUploadResponse();
    }
}
