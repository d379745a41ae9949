/*
 * Numeric codes passed into NetworkException for network failures, paired by name with the texts
 * in NetworkErrorMessages; InvalidMessageIntergrityProperties is used when integrity properties
 * fail validation.
 */
namespace SDKCommons.Network
{
    public class NetworkErrorCodes
    {
        public static int GenericNetworkError = 2030;
        public static int ConnectTimeoutError = 2031;
        public static int SocketTimoutError = 2032;
        public static int SecurityError = 2033;
        public static int CannotConnectHostError = 2034;
        public static int CannotResolveHostError = 2035;
        public static int NetworkNotAvaliableError = 2036;
        public static int InvalidUrl = 2039;
        public static int InvalidRequestContentType = 2040;
        public static int FormatContentError = 2041;
        public static int InvalidMessageIntergrityProperties = 2042;

    }
}
