/*
 * Holds the string constants of the network layer: content-type and multipart values used when
 * building requests, and the dictionary keys under which the message integrity properties and
 * per-call options are looked up.
 */
namespace SDKCommons.Network
{
    public class NetworkConstants
    {
        public static readonly string Boundary = "boundary";
        public static readonly string ContentType = "Content-Type";
        public static readonly string PartContent = "partContent";
        public static readonly string ContentTypeApplicationJSON = "application/json";
        public static readonly string ContentTypeMultipartFormData = "multipart/form-data";
        public static readonly string ContentTypeOctetStream = "application/octet-stream";
        public static readonly string ContentTypeFormURLEncoded = "form/x-www-form-urlencoded";
        public static readonly string ContentApplicationURLEncode = "application/x-www-form-urlencoded";
        public static readonly string ContentTypePlainText = "text/plain; charset=UTF-8";

        // Keys for Message Integrity properties
        public static readonly string Salt = "salt";
        /// <summary>
        /// The value must name an algorithm that HashAlgorithm.Create accepts, or IsAlgoValid
        /// rejects the whole property set.
        /// </summary>
        public static readonly string Algo = "algo";
        public static readonly string HeaderName = "headerName";
        /// <summary>
        /// Optional; a missing or empty list makes every host require integrity, and an entry such
        /// as "*.example.com" matches any host ending in ".example.com".
        /// </summary>
        public static readonly string HostNamesList = "hostNamesList";
        /// <summary>
        /// Must hold a Boolean; when true, responses from matching hosts have their integrity
        /// header checked.
        /// </summary>
        public static readonly string ValidateResponse = "validateResp";

        // Key for checking response object
        public static readonly string HttpResponseObject = "httpResponse";

        // Key for checking integrity status
        public static readonly string IntegrityStatus = "IntegrityStatus";

        // Key for checking if we need to skip message integrity check for the requet
        public static readonly string SkipMessageIntegrity = "skipMessageIntegrity";
    }
}
