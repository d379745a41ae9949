/*
 * Passes sync-engine progress notifications on to a progress callback, forwarding only the context
 * dictionary; the phase and session-state arguments are not used.
 */
using System.Collections.Generic;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.SyncMFInterface;
using OfflineObjects.Constants;

namespace OfflineObjects.Listener
{
    class KSSyncProgressEventListener : ISyncProgressEventListener
    {

        /// <summary>
        /// This may be null; notifications are then ignored.
        /// </summary>
        KSSyncProgressCallback lordevelSyncProgressCallback;

        public KSSyncProgressEventListener(KSSyncProgressCallback lordevelSyncProgressCallback)
        {
            this.lordevelSyncProgressCallback = lordevelSyncProgressCallback;
        }

        public void SyncProgressEventNotification(KSSyncSessionPhase syncPhase, KSSyncSessionState syncSessionState, Dictionary<string, object> context)
        {
            if (this.lordevelSyncProgressCallback != null)
            {
                // The context dictionary is passed through as it is, with nothing added or copied.
                this.lordevelSyncProgressCallback.OnProgress(context);
            }
        }

    }
}
