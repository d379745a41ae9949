/*
 * Combines the upload, download and persistence contracts into one syncable object. It adds
 * listener subscription for session updates and progress events, a check on whether a sync may run
 * now, and the names of the objects it covers.
 */
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.Interfaces.Handlers;
using SDKCommons.Exceptions;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Objects
{
    interface ISyncableObject : IUploadableObject, IDownloadableObject, IPersistableObject
    {
        bool SubscribeForSyncSessionUpdates(ISyncListener listener);
        bool UnsubscribeForSyncSessionUpdates(ISyncListener listener);
        bool UnsubscribeAllSyncSessionUpdates();
        /// <summary>
        /// Progress listeners are added one at a time but removed all at once, because
        /// UnsubscribeForSyncProgressEvents takes no listener.
        /// </summary>
        bool SubscribeForSyncProgressEvents(ISyncProgressEventListener listener);
        bool UnsubscribeForSyncProgressEvents();
        bool AreThereAnyListenersForSyncProgressEvents();
        void SyncProgressEventNotification(ISyncableObject syncObject, Constants.KSSyncSessionPhase syncPhase, Constants.KSSyncSessionState state, Dictionary<string, object> context);
        bool IsSyncPermittedNow();
        List<string> ObjectNames { get; }
    }
}
