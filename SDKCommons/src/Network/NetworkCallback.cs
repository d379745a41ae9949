/*
 * Declares the callback type through which a network call hands back either a response object or a
 * NetworkException.
 */
using SDKCommons.Exceptions;

namespace SDKCommons.Network
{
    public class NetworkCallback
    {
        public delegate void OnNetworkResponseReceived(object responseobject, NetworkException networkException);
    }
}
