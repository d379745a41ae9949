/*
 * Public entry points for HTTP DELETE, GET, POST and PUT that report failures through the
 * callback. Each method passes the request to NetworkCore.GetResponse with the matching
 * HttpMethod. POST and PUT first validate options, add a multipart boundary and content-type
 * header when needed, and turn the body into bytes with the formatter ContentFormatterFactory
 * picks. Caught exceptions are logged and handed to the callback with a null response; a
 * non-network exception is first converted by NetworkHelper.ConvertToNetworkException.
 */
using Newtonsoft.Json.Linq;
using SDKCommons.Exceptions;
using System;
using System.Collections.Generic;
using System.Net.Http;
namespace SDKCommons.Network
{
    

    public static class NetworkUtility
    {        
        /// <summary>
        /// DELETE and GET send no body and use RequestContentType.None; unlike POST and PUT they
        /// never call ValidateOptions, so options reach NetworkCore unchecked.
        /// </summary>
        public static void DELETE(string url, Dictionary<string, string> queryParameters, Dictionary<string, string> headers, NetworkCallback.OnNetworkResponseReceived networkCallback, Dictionary<string, object> options)
        {
            try
            {
                NetworkCore.GetResponse(url, HttpMethod.Delete, headers, queryParameters, null, networkCallback, options, RequestContentType.None);
            }
            catch (NetworkException x)
            {
                // A NetworkException is caught before the general handler, so it is passed on as
                // it is and not converted again.
                NetworkLogger.Instance.LogError(x.ToString());
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, x);
            }
            catch (Exception ex)
            {
                NetworkLogger.Instance.LogError(ex.ToString());
                var networkException = NetworkHelper.ConvertToNetworkException(ex);
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, networkException);
            }
        }

        public static void GET(string url, Dictionary<string, string> queryParameters, Dictionary<string, string> headers, NetworkCallback.OnNetworkResponseReceived networkCallback, Dictionary<string, object> options)
        {
            try
            {
                NetworkCore.GetResponse(url, HttpMethod.Get, headers, queryParameters, null, networkCallback, options, RequestContentType.None);
            }
            catch (NetworkException x)
            {
                NetworkLogger.Instance.LogError(x.ToString());
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, x);
            }
            catch (Exception ex)
            {
                NetworkLogger.Instance.LogError(ex.ToString());
                var networkException = NetworkHelper.ConvertToNetworkException(ex);
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, networkException);
            }
        }

        /// <summary>
        /// The headers dictionary is changed in place for multipart, and so is the body dictionary,
        /// so the caller's objects gain entries.
        /// </summary>
        public static void POST(string url, Dictionary<string, string> queryParameters, Dictionary<string, string> headers, RequestContentType requestContentType, object body, NetworkCallback.OnNetworkResponseReceived networkCallback, Dictionary<string, object> options)
        {
            try
            {
                // Validation runs inside the try, so an options error reaches the callback like
                // any other failure and no request is sent.
                NetworkHelper.ValidateOptions(options);
                byte[] requestBody = null;

                object content = AddBoundaryConditionForMultiPartRequest(headers, requestContentType, body);
                // A null body outside multipart leaves requestBody null, so the request goes out
                // without content instead of reaching the formatter, which would reject null.
                if (content != null)
                {
                    requestBody = GetFormattedBody(content, requestContentType);
                }

                NetworkCore.GetResponse(url, HttpMethod.Post, headers, queryParameters, requestBody, networkCallback, options, requestContentType);
            }
            catch (NetworkException x)
            {
                NetworkLogger.Instance.LogError(x.ToString());
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, x);
            }
            catch (Exception ex)
            {
                NetworkLogger.Instance.LogError(ex.ToString());
                var networkException = NetworkHelper.ConvertToNetworkException(ex);
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, networkException);
            }            
        }

        public static void PUT(string url, Dictionary<string, string> queryParameters, Dictionary<string, string> headers, RequestContentType requestContentType, object body, NetworkCallback.OnNetworkResponseReceived networkCallback, Dictionary<string, object> options)
        {
            
            try
            {
                NetworkHelper.ValidateOptions(options);
                byte[] requestBody = null;

                object content = AddBoundaryConditionForMultiPartRequest(headers, requestContentType, body);
                if (content != null)
                {
                    requestBody = GetFormattedBody(content, requestContentType);
                }

                NetworkCore.GetResponse(url, HttpMethod.Put, headers, queryParameters, requestBody, networkCallback, options, requestContentType);
            }
            catch (NetworkException x)
            {
                NetworkLogger.Instance.LogError(x.ToString());
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, x);
            }
            catch (Exception ex)
            {
                NetworkLogger.Instance.LogError(ex.ToString());
                var networkException = NetworkHelper.ConvertToNetworkException(ex);
                NetworkHelper.CheckAndInvokeNetworkCallback(networkCallback, null, networkException);
            }
            
        }

        // For MultiParts Request
        private static object AddBoundaryConditionForMultiPartRequest(Dictionary<string, string> headers, RequestContentType requestContentType, object body)
        {
            // Only Multipart changes anything; every other content type gets the body back
            // untouched, null included.
            if (requestContentType == RequestContentType.Multipart)
            {
                // A multipart body must be a Dictionary<string, object>. Another type makes the
                // cast throw InvalidCastException, and a null body makes the Add below throw
                // NullReferenceException; both end in the general catch of POST or PUT.
                Dictionary<string, object> b = (Dictionary<string, object>)body;
                // The value is the Boundary constant, an equals sign, a run of dashes and the
                // local time in ticks as lowercase hex (255 ticks would give ff). Add throws
                // ArgumentException if the same dictionary already holds this key from an earlier
                // call.
                b.Add(NetworkConstants.Boundary, NetworkConstants.Boundary + "= ----------------------------" + DateTime.Now.Ticks.ToString("x"));
                // headers must be non-null and must not already hold the content-type key, or Add
                // throws and the request fails through the callback.
                headers.Add(NetworkConstants.ContentType, NetworkConstants.ContentTypeMultipartFormData);
                return b;
            }
            return body;
        }

         /// <summary>
         /// For multipart, the dictionary goes to MultipartContentFormatter, which uses the base
         /// rules, so the whole map, boundary entry included, is sent as UTF-8 JSON.
         /// </summary>
         private static byte[] GetFormattedBody(object body, RequestContentType requestContentType)
        {
            return ContentFormatter.ContentFormatterFactory.GetContentFormatter(requestContentType).FormatContent(body);
        }
    }
}
