/*
 * Two callback contracts for network replies: one receives an object and the other a string, each
 * along with a NetworkException.
 */
using SDKCommons.Exceptions;

namespace OfflineObjects.Interfaces.Handlers
{
    interface INetworkCallback
    {
        void OnNetworkResponseReceived(object obj, NetworkException networkException);
    }

    interface INetworkSyncCallback
    {
        void OnNetworkResponseReceived(string response, NetworkException networkException);
    }
}
