/*
 * Contract for starting and cancelling a sync on an object that can also persist data; results and
 * progress come back through the two callbacks passed to StartSync.
 */
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.SyncMFInterface;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Capabilities
{
    interface IOfflineCapabilities : IPersistableObject
    {
        void StartSync(Dictionary<string, object> options, KSCompletionCallback completionCallback, KSSyncProgressCallback syncProgressCallback);
        bool CancelSync();
    }
}
