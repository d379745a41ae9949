/*
 * Runs an HTTP call in two stages. The public overload checks the endpoint, the query values and
 * the callback on the caller's thread, then starts a Task that merges the global and per-call
 * query parameters into the URL and runs the second overload. That overload checks reachability,
 * builds the HttpRequest, sets the body, adds headers, attaches the message integrity header and
 * sends. Any NetworkException raised on the way is passed to the callback with a null response, so
 * callers learn of every failure through the callback rather than through a return value.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using IxsaRix.NetworkPersistor;

namespace SDKCommons.Network
{
    class NetworkCore
    {
        /// <summary>
        /// Make a network call and gets a response asynchronously.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="httpMethod">Http method.</param>
        /// <param name="headers">Headers.</param>
        /// <param name="queryParams">Query parameters.</param>
        /// <param name="body">Body.</param>
        /// <param name="networkCallback">Network callback.</param>
        /// <param name="options">Options.</param>
        /// <param name="requestContentType">Content type.</param>
        public static void GetResponse(string endpoint, HttpMethod httpMethod, Dictionary<string, string> headers, Dictionary<string, string> queryParams, byte[] body, NetworkCallback.OnNetworkResponseReceived networkCallback, Dictionary<string, Object> options, RequestContentType requestContentType = RequestContentType.None)
        {
            // Validation failures here are reported through the callback, so the caller gets the
            // error even though nothing is ever sent.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                string exceptionMessage = string.Format(InternalConstants.ErrorMsgFormat, NetworkErrorMessages.GenericNetworkError, "URL null/empty string");
                NetworkCallbackWithEmptyData(new NetworkException(NetworkErrorCodes.GenericNetworkError, ErrorDomains.NetworkError, exceptionMessage), networkCallback);
                return;
            }
            // A null dictionary means no query parameters and skips the check; any null or
            // whitespace value fails the whole call.
            if (queryParams != null && !NetworkHelper.ValidateQueryParams(queryParams))
            {
                string exceptionMessage = string.Format(InternalConstants.ErrorMsgFormat, NetworkErrorMessages.GenericNetworkError, "Query Params Values sent are either null/empty string.");
                NetworkCallbackWithEmptyData(new NetworkException(NetworkErrorCodes.GenericNetworkError, ErrorDomains.NetworkError, exceptionMessage), networkCallback);
                return;
            }
            // This check comes after the two above because NetworkCallbackWithEmptyData already
            // logs when the callback is null; past this point there would be no way to deliver any
            // result.
            if (networkCallback == null)
            {
                NetworkLogger.Instance.LogError("Callback not provided.");
                return;
            }
            try
            {
                // URL building and sending run inside this task, so GetResponse returns before the
                // request completes, and the callback is invoked from the task rather than from
                // the caller's thread.
                Task networkCallTask = new Task(() => GetResponse(UrlEncodeQueryParamsAndAddToUrl(endpoint, queryParams), httpMethod, headers, body, networkCallback, options, requestContentType));
                networkCallTask.Start();
            }
            catch (NetworkException exception)
            {
                NetworkLogger.Instance.LogError("Exception occured in exceuting network call. " + exception);
            }
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <param name="endpoint">Endpoint.</param>
        /// <param name="httpMethod">Http method.</param>
        /// <param name="headers">Headers.</param>
        /// <param name="body">Body.</param>
        /// <param name="networkCallback">Network callback.</param>
        /// <param name="options">Options.</param>
        /// <param name="requestContentType">Content type.</param>
        public static void GetResponse(string endpoint, HttpMethod httpMethod, Dictionary<string, string> headers, byte[] body, NetworkCallback.OnNetworkResponseReceived networkCallback, Dictionary<string, Object> options, RequestContentType requestContentType)
        {
            LordevelHttpClient networkRequest = null;
            HttpRequest request = null;

            try
            {
                // With no network interface available, no request is built and the caller receives
                // a CannotConnectHostError through the callback below.
                if (IsNetworkReachable())
                {
                    request = new HttpRequest(endpoint, httpMethod);
                    NetworkLogger.Instance.LogInfo("Initialize");

                    // The body must be set before the integrity header is added, because
                    // GenerateRequestHeaderForIntegrity hashes request.Body; an empty or null body
                    // is hashed as InternalConstants.EmptyBody instead.
                    SetBodyInRequest(body, requestContentType, request);
                    AddHeaders(headers, request);
                    // The header is added only when integrity is enabled, the options do not set
                    // skipMessageIntegrity to true, and the request host matches the configured
                    // host list.
                    MessageIntegrityManager.CheckAndAddMessageIntegrityToRequest(request, options);

                    NetworkLogger.Instance.LogDebug("Request body of network call : " + body);
                    networkRequest = new LordevelHttpClient(request, options);
                    networkRequest.SendRequest(networkCallback);
                }
                else
                {
                    NetworkLogger.Instance.LogError("Network not reachable.");
                    throw new NetworkException(NetworkErrorCodes.CannotConnectHostError, ErrorDomains.NetworkError, NetworkErrorMessages.CannotConnectToHost, null);
                }
            }
            catch (NetworkException exception)
            {
                NetworkLogger.Instance.LogError("Error occured" + exception.ToString());
                // The same callback receives a null response and the exception, matching how the
                // validation failures above are reported.
                networkCallback(null, exception);
            }
            finally
            {
                // Runs whether sending succeeded or threw; it is skipped when the client was never
                // created, for example when the network was unreachable.
                networkRequest?.Dispose();
            }
        }

        /// <summary>
        /// Urls the encode query parameters and add to URL.
        /// </summary>
        /// <param name="url">URL.</param>
        /// <param name="queryParams">Query parameters.</param>
        static string UrlEncodeQueryParamsAndAddToUrl(string url, Dictionary<string, string> queryParams)
        {
            StringBuilder urlBuilder = new StringBuilder(string.Empty);
            StringBuilder queryBuilder = new StringBuilder(string.Empty);

            Dictionary<String, String> mergedDict = new Dictionary<string, string>();
            urlBuilder.Append(url);
            Dictionary<string, string> globalQueryParams = NetworkGlobalParams.Instance.GetQueryParams();

            // Global parameters are merged first and per-call ones second, into a fresh dictionary
            // so neither source is passed as the merge target.
            if (DictionaryUtility.IsNonEmptyDictionary(globalQueryParams))
            {
                DictionaryUtility.MergeDictionary(mergedDict, globalQueryParams);
            }
            if (DictionaryUtility.IsNonEmptyDictionary(queryParams))
            {
                DictionaryUtility.MergeDictionary(mergedDict, queryParams);
            }
            if (DictionaryUtility.IsNonEmptyDictionary(mergedDict))
            {
                queryBuilder.Append(NetworkHelper.GetEncodedStringFromDictionary(mergedDict));
                // A '?' anywhere in the URL is taken to mean a query string already exists, so the
                // new parameters are joined with '&' instead.
                if (url.Contains("?"))
                {
                    urlBuilder.Append('&').Append(queryBuilder);
                }
                else
                {
                    urlBuilder.Append('?').Append(queryBuilder);
                }
            }

            return urlBuilder.ToString();
        }

        /// <summary>
        /// Adds the headers.
        /// </summary>
        /// <param name="headers">Headers.</param>
        /// <param name="httpRequest">Http request.</param>
        static void AddHeaders(Dictionary<string, string> headers, HttpRequest httpRequest)
        {
            if (headers == null)
            {
                headers = new Dictionary<string, string>();
            }
            // The caller's dictionary, or a new one when null, is the merge target, so the global
            // headers are merged into the same dictionary that is then set on the request.
            DictionaryUtility.MergeDictionary(headers, NetworkGlobalParams.Instance.GetHeaders());
            httpRequest.SetRequestHeaders(headers);
        }

        /// <summary>
        /// Sets the body in request.
        /// </summary>
        /// <param name="body">Body.</param>
        /// <param name="contentType">Content type.</param>
        /// <param name="httpRequest">Http request.</param>
        static void SetBodyInRequest(byte[] body, RequestContentType contentType, HttpRequest httpRequest)
        {
            httpRequest.SetContentForRequest(body, contentType);
        }

        /// <summary>
        /// Determines whether connectivity is available on the device.
        /// </summary>
        /// <returns><c>true</c> if is network reachable; otherwise, <c>false</c>.</returns>
        static bool IsNetworkReachable()
        {
            // Only reports whether any network interface is up, not whether the endpoint host can
            // actually be reached.
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Invokes the new network callback with empty data.
        /// </summary>
        /// <param name="exception">Exception.</param>
        /// <param name="networkCallback">Network callback.</param>
        public static void NetworkCallbackWithEmptyData(NetworkException exception, NetworkCallback.OnNetworkResponseReceived networkCallback)
        {
            // A null exception does nothing; a null callback only logs, so the error is not lost
            // silently.
            if (exception != null)
            {
                if (networkCallback != null)
                {
                    networkCallback(null, exception);
                }
                else
                {
                    NetworkLogger.Instance.LogError("Callback not provided. Exception Details: " + exception.ToString());
                }
            }
        }
    }
}
