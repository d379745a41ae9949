/*
 * Maps a RequestContentType to the formatter singleton that turns a request body into bytes;
 * NetworkUtility uses it for POST and PUT bodies.
 */
using SDKCommons.Exceptions;

namespace SDKCommons.Network.ContentFormatter
{
    class ContentFormatterFactory
    {
        /// <summary>
        /// None, Json and FormURLEncoded all share the base formatter; only Multipart gets its own.
        /// </summary>
        internal static BaseContentFormatter GetContentFormatter(RequestContentType requestContentType)
        {
            BaseContentFormatter baseContentFormatter = null;
            switch (requestContentType)
            {
                case RequestContentType.None:
                case RequestContentType.Json:
                case RequestContentType.FormURLEncoded:
                    baseContentFormatter = BaseContentFormatter.Instance;
                    break;
                case RequestContentType.Multipart:
                    baseContentFormatter = MultipartContentFormatter.Instance;
                    break;
                // Reached for any value outside the four named cases, such as an integer cast to
                // the enum; it logs and throws NetworkException with InvalidRequestContentType
                // rather than returning null.
                default:
                    NetworkLogger.Instance.LogError(NetworkErrorMessages.InvalidRequestContentType);
                    throw new NetworkException(NetworkErrorCodes.InvalidRequestContentType, CommonUtility.ErrorDomains.NetworkError, NetworkErrorMessages.InvalidRequestContentType);
            }
            return baseContentFormatter;
        }
    }
}
