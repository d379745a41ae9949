using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SDKCommons.Exceptions;

namespace SDKCommons.Network.ContentFormatter
{
    /// <summary>
    /// JSON formatter that accepts only Dictionary&lt;string, string&gt; or JObject.
    /// </summary>
    class JsonContentFormatter : BaseContentFormatter
    {
        /// <summary>
        /// Takes the body content type and returns a set of bytes that 
        /// represents the (potentially) transformed body content
        /// </summary>
        /// <param name="content">Body of the request</param>
        /// <exception cref="NetworkException">Throws NetworkException when unable to format content e.g. invalid content type.</exception>
        /// <returns>byte[]</returns>
        public override byte[] FormatContent(object content)
        {
            byte[] formattedContent = null;
            // Unlike the base formatter, strings, byte arrays and Dictionary<string, object> are
            // rejected here.
            if (content is Dictionary<string, string> || content is JObject)
            {
                formattedContent = ToByteArray(content);
            }
            else
            {
                // The message lists more accepted types than the check above allows.
                var message = NetworkErrorMessages.FormatContentError + " : Content type should be either array of bytes, map, JSONobject or string.";
                NetworkLogger.Instance.LogError(message);
                throw new NetworkException(NetworkErrorCodes.FormatContentError, CommonUtility.ErrorDomains.NetworkError, message);
            }
            return formattedContent;
        }

    }
}
