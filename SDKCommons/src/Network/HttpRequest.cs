using System;
using System.Collections.Generic;
using System.Net.Http;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;

namespace SDKCommons.Network
{
    /// <summary>
    /// One request to be sent by LordevelHttpClient. Keeps the body and a copy of the headers set
    /// on it, which the message integrity check reads.
    /// </summary>
    public class HttpRequest
    {
        internal HttpRequestMessage request;

        public byte[] Body { get; private set; }

        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The URL must be absolute; any other gives a NetworkException with code InvalidUrl.
        /// </summary>
        public HttpRequest(string url, HttpMethod httpMethod)
        {
            try
            {
                request = new HttpRequestMessage(httpMethod, new Uri(url, UriKind.Absolute));
            }
            catch (UriFormatException exception)
            {
                throw new NetworkException(NetworkErrorCodes.InvalidUrl, ErrorDomains.NetworkError, NetworkErrorMessages.InvaildUrl, exception);
            }
        }

        /// <summary>
        /// Sets the body and the Content-Type that the content type stands for; None sets no
        /// Content-Type. A null body sends no content.
        /// </summary>
        public void SetContentForRequest(byte[] body, RequestContentType requestContentType)
        {
            Body = body;
            if (body == null)
            {
                return;
            }
            request.Content = new ByteArrayContent(body);
            string contentType = null;
            switch (requestContentType)
            {
                case RequestContentType.Plain:
                    contentType = NetworkConstants.ContentTypePlainText;
                    break;
                case RequestContentType.Json:
                    contentType = NetworkConstants.ContentTypeApplicationJSON;
                    break;
                case RequestContentType.FormURLEncoded:
                    contentType = NetworkConstants.ContentApplicationURLEncode;
                    break;
                case RequestContentType.Multipart:
                    contentType = NetworkConstants.ContentTypeMultipartFormData;
                    break;
            }
            if (contentType != null)
            {
                SetRequestHeaders(NetworkConstants.ContentType, contentType);
            }
        }

        public void SetRequestHeaders(Dictionary<string, string> headers)
        {
            foreach (KeyValuePair<string, string> header in headers)
            {
                SetRequestHeaders(header.Key, header.Value);
            }
        }

        /// <summary>
        /// A later value for the same name replaces the earlier one. Content headers such as
        /// Content-Type go on the body, and are dropped when the request has none.
        /// </summary>
        public void SetRequestHeaders(string name, string value)
        {
            Headers[name] = value;
            if (request.Headers.NonValidated.Contains(name))
            {
                request.Headers.Remove(name);
            }
            if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
            {
                request.Content.Headers.Remove(name);
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }
    }
}
