/*
 * Contract for observers of a sync session, told of each state transition (as an old and a new
 * state) and of phase changes, each with the syncing object and a context dictionary.
 */
using OfflineObjects.Constants;
using OfflineObjects.Interfaces.Objects;
using System.Collections.Generic;

namespace OfflineObjects.Interfaces.Handlers
{
    interface ISyncListener
    {
        void SyncSessionStateNotification(ISyncableObject syncObject, KSSyncSessionState fromState, KSSyncSessionState toState, Dictionary<string, object> context);
        void SyncSessionPhaseNotification(ISyncableObject syncObject, KSSyncSessionPhase syncPhase, Dictionary<string, object> context);
    }
}
