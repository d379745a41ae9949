/*
 * Contract for the identity and endpoint details that syncable objects share, plus a hook that is
 * called to prepare for a sync session.
 */
using OfflineObjects.Constants;

namespace OfflineObjects.Interfaces.Capabilities
{
    interface ICommonCapabilities
    {
        KSSyncLevel SyncLevel { get; }
        string EndPointURLString { get; }
        string FullyQualifiedName { get; }
        string ObjectServiceName { get; set; }
        string Version { get; }
        void PrepareForSession();
    }
}
