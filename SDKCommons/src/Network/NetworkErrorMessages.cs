/*
 * Human-readable texts used as NetworkException messages. Several are combined with extra detail,
 * either through InternalConstants.ErrorMsgFormat in NetworkCore or as a prefix for the specific
 * reason in the integrity validators.
 */
namespace SDKCommons.Network
{
    public class NetworkErrorMessages
    {
        // Generic
        public static string GenericNetworkError = "An error occurred in the network layer";
        public static string ConnectionTimeou = "SDKCommons.Network call failed due to connection timeout";
        public static string SocketTimout = "SDKCommons.Network call failed due to socket connection timeout";
        public static string SecurityError = "SDKCommons.Network call failed due to security related issues";
        /// <summary>
        /// NetworkCore pairs this with CannotConnectHostError when the device reports no available
        /// network.
        /// </summary>
        public static string CannotConnectToHost = "Unable to connect to host";
        public static string CannotResolveHost = "Host is not found";
        public static string InternetConnectivityNotAvailable = "No active internet connectivity found";
        // For SDK usage
        public static string InvaildUrl = "The url used is invalid";
        public static string InvalidRequestContentType = "Invalid request content type sent.";
        public static string FormatContentError = "Error in formatting the content.";
        // MI
        public static string InvalidMessageIntergrityProperties = "Properties sent for setting HTTP message integrity is invalid.";
    }
}
