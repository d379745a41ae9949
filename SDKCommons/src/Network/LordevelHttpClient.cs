/*
 * Sends a prepared HttpRequest synchronously on one static HttpClient and copies the status,
 * headers and body into an HttpResponse. It optionally runs the message integrity check, then
 * hands the outcome to a callback. HTTP error statuses and transport failures reach the callback
 * as a NetworkException. Dispose frees the request and response messages but leaves the shared
 * client in place.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;

namespace SDKCommons.Network
{
    /// <summary>
    /// Sends one HttpRequest and blocks until its answer is in, then calls back with a map holding
    /// the HttpResponse and the integrity status name. Cookies set through CookieManager go with
    /// every request to their URL.
    /// </summary>
    internal class LordevelHttpClient : IDisposable
    {
        /// <summary>
        /// One client and handler serve every instance, so connections and the cookie container are
        /// shared; its Timeout stays at the HttpClient default of 100 seconds.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler { CookieContainer = CookieManager.Cookies, UseCookies = true });

        private readonly HttpRequest httpRequest;
        private readonly Dictionary<string, object> options;
        /// <summary>
        /// Kept so Dispose can free it; stays null when Send throws.
        /// </summary>
        private HttpResponseMessage responseMessage;

        public LordevelHttpClient(HttpRequest httpRequest, Dictionary<string, object> options)
        {
            this.httpRequest = httpRequest;
            this.options = options;
        }

        /// <summary>
        /// An HTTP error status still hands the response over in the map, along with a
        /// NetworkException; a transport failure gives no map and the exception for its cause.
        /// </summary>
        public void SendRequest(NetworkCallback.OnNetworkResponseReceived networkCallback)
        {
            Dictionary<string, object> responseMap = null;
            NetworkException networkException = null;
            try
            {
                // Blocks the calling thread until the whole response has been read.
                responseMessage = httpClient.Send(httpRequest.request);
                // GetResult rethrows the original exception rather than an AggregateException, so
                // the catch clauses below see its real type.
                byte[] body = responseMessage.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

                Dictionary<string, string[]> headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var header in responseMessage.Headers)
                {
                    // Each header keeps all of its values: two Set-Cookie lines give a two-element
                    // array.
                    headers[header.Key] = new List<string>(header.Value).ToArray();
                }
                // Content headers are copied after message headers, so a name present in both
                // keeps the content value; Content-Range and Content-Type are found here.
                foreach (var header in responseMessage.Content.Headers)
                {
                    headers[header.Key] = new List<string>(header.Value).ToArray();
                }
                HttpResponse response = new HttpResponse((int)responseMessage.StatusCode, headers, body);

                IntegrityStatus integrityStatus = IntegrityStatus.NotDone;
                if (MessageIntegrityManager.IsHTTPMessageIntegrityEnabledForResponseSentForRequest(httpRequest, options))
                {
                    integrityStatus = MessageIntegrityManager.CheckHTTPMessageIntegrityForResponse(response, body, httpRequest);
                }

                // The map is built before the status check, so an error status still delivers the
                // response and its body.
                responseMap = new Dictionary<string, object>();
                responseMap.Add(NetworkConstants.HttpResponseObject, response);
                responseMap.Add(NetworkConstants.IntegrityStatus, integrityStatus.ToString());

                // Success means a status from 200 to 299: a 206 partial answer passes, while a 404
                // adds an exception beside the map.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    NetworkLogger.Instance.LogError("Request failed with HTTP status " + response.StatusCode);
                    networkException = new NetworkException(NetworkErrorCodes.GenericNetworkError, ErrorDomains.NetworkError,
                        string.Format(InternalConstants.ErrorMsgFormat, NetworkErrorMessages.GenericNetworkError, "HTTP status " + response.StatusCode));
                }
            }
            catch (HttpRequestException exception)
            {
                NetworkLogger.Instance.LogError("Request failed: " + exception.Message);
                // HttpRequestError tells DNS, connection and TLS failures apart; any other kind
                // falls to the generic conversion.
                switch (exception.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError:
                        networkException = new NetworkException(NetworkErrorCodes.CannotResolveHostError, ErrorDomains.NetworkError, NetworkErrorMessages.CannotResolveHost, exception);
                        break;
                    case HttpRequestError.ConnectionError:
                        networkException = new NetworkException(NetworkErrorCodes.CannotConnectHostError, ErrorDomains.NetworkError, NetworkErrorMessages.CannotConnectToHost, exception);
                        break;
                    case HttpRequestError.SecureConnectionError:
                        networkException = new NetworkException(NetworkErrorCodes.SecurityError, ErrorDomains.NetworkError, NetworkErrorMessages.SecurityError, exception);
                        break;
                    default:
                        networkException = NetworkHelper.ConvertToNetworkException(exception);
                        break;
                }
            }
            catch (TaskCanceledException exception)
            {
                // HttpClient reports its timeout as a cancellation.
                NetworkLogger.Instance.LogError("Request timed out: " + exception.Message);
                networkException = new NetworkException(NetworkErrorCodes.ConnectTimeoutError, ErrorDomains.NetworkError, NetworkErrorMessages.ConnectionTimeou, exception);
            }
            catch (Exception exception)
            {
                NetworkLogger.Instance.LogError("Request failed: " + exception.Message);
                networkException = NetworkHelper.ConvertToNetworkException(exception);
            }

            // Called outside the try, so an exception thrown by the callback reaches the caller of
            // SendRequest instead of being converted.
            networkCallback(responseMap, networkException);
        }

        public void Dispose()
        {
            responseMessage?.Dispose();
            // Only this call's messages are freed; the static client stays, and this request
            // cannot be sent again.
            httpRequest.request.Dispose();
        }
    }
}
