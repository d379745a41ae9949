/*
 * Contract for a listener that receives sync progress as a phase, a session state and a context
 * dictionary.
 */
using OfflineObjects.Constants;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Handlers
{
    interface ISyncProgressEventListener
    {
        void SyncProgressEventNotification(KSSyncSessionPhase syncPhase, KSSyncSessionState syncSessionState, Dictionary<string, object> context);
    }
}
