using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IxsaRix.LogUtils;

namespace IxsaRix.NetworkPersistor
{
    /// <summary>
    /// Interface for the network service, for unit tests we use our own class which implements this interface
    /// </summary>
    interface INetworkService
    {
        /// <summary>
        /// sends the payload on the network layer
        /// </summary>
        /// <param name="payload"></param>
        void SendAsync(string payload, NetworkService.CallBack callBack);
    }

    /// <summary>
    /// class to handle the network persistor service
    /// </summary>
    class NetworkService : INetworkService
    {
        // THE Network service instance
        private static NetworkService instance = new NetworkService();
        // static http client instance
        private static HttpClient httpClient = new HttpClient();
        // guards the shared default headers while they are rebuilt and taken by a request
        private static readonly object headersLock = new object();
        // call back definition
        internal delegate void CallBack(bool success, string payload);

        /// <summary>
        /// Constructor
        /// </summary>
        private NetworkService() { }

        #region Instance

        /// <summary>
        /// network service object.
        /// </summary>
        internal static NetworkService Instance
        {
            get { return instance; }
        }

        #endregion

        /// <summary>
        /// Async sends the payload in a post request callback to callback.invoke.
        /// </summary>
        /// <param name="payload"></param>
        public async void SendAsync(string payload, CallBack callBack)
        {
            // With no URL set, the payload is dropped and the callback is never invoked, so the
            // payload is not archived.
            if (string.IsNullOrWhiteSpace(NetworkPersistorUtils.URL))
            {
                LoggerUtils.Log("Error: NetworkPersistor URL is not set");
                return;
            }
            HttpResponseMessage response = null;
            try
            {
                // The headers are shared on the static client and rebuilt on each send. They are
                // rebuilt under a lock that is held until the request has taken its copy of them.
                Task<HttpResponseMessage> sendTask;
                lock (headersLock)
                {
                    httpClient.DefaultRequestHeaders.Clear();
                    AddHeaders();
                    sendTask = httpClient.PostAsync(UrlEncodeQueryParamsAndAddToUrl(NetworkPersistorUtils.URL), new StringContent(payload));
                }

                response = await sendTask;

                // Non-2xx status codes throw here, which routes them to the failure callback with
                // the response still available for its status.
                response.EnsureSuccessStatusCode();

                LoggerUtils.Log("Network Logger: Request sent Successfully");
                // A null payload is passed on success because nothing needs archiving.
                callBack(true, null);
            }
            catch (Exception exception)
            {
                string message = "";
               // A null response means the failure came before any reply, such as a network error.
               if (response == null)
               {
                    message = exception.Message;
                }
               else
                {
                   message = "StatusMessage:" + response.StatusCode.ToString() ;
                }
                LoggerUtils.Log("Network Logger: Response failure : " + message);
                // The payload is handed back so the caller can queue it for a later retry.
                callBack(false, payload);
            }
            finally
            {
                // Disposed in every path; the success and failure callbacks have already run by
                // this point.
                response?.Dispose();
            }
        }
        /// <summary>
        /// method to add headers
        /// </summary>
        private static void AddHeaders()
        {
            // Added without validation. Add throws here if the token is null or not a valid header
            // value, and the send then fails.
            httpClient.DefaultRequestHeaders.Add("X-Mivetia-Authorization",NetworkPersistorUtils.ClaimsToken);
            foreach (KeyValuePair<string, string> header in NetworkGlobalParams.Instance.GetHeaders())
            {
                SetRequestHeaders(header.Key, header.Value);
            }
        }

        /// <summary>
        /// method to set the request header
        /// </summary>
        /// <param name="headerKey"></param>
        /// <param name="headervalue"></param>
        public static void SetRequestHeaders(string headerKey, string headervalue)
        {
            try
            {
                // Invalid or reserved header names make Add throw. They are logged and skipped
                // rather than failing the send.
                httpClient.DefaultRequestHeaders.Add(headerKey,headervalue);
            }
            catch (Exception e)
            {
                LoggerUtils.Log("Header not added HeaderKey:" + headerKey +
                        " Exception Occured:" + e.ToString());
            }
        }

        /// <summary>
        /// Method to encode

        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static string UrlEncodeQueryParamsAndAddToUrl(string url)
        {

            StringBuilder urlBuilder = new StringBuilder(string.Empty);
            StringBuilder queryStringBuilder = new StringBuilder(string.Empty);
            Dictionary<string, string> mergedDictionary = new Dictionary<string, string>();

            // Global query params are appended to the URL. The join uses '&' if the URL already
            // contains '?', otherwise '?'.
            urlBuilder.Append(url);
            Dictionary<string, string> globalQueryParamsForThisRequest = NetworkGlobalParams.Instance.GetQueryParams();
            if (DictionaryUtils.IsNonEmptyDictionary(globalQueryParamsForThisRequest))
            {
                // Merged into a new dictionary so the encoding works on a copy rather than the
                // shared global map.
                DictionaryUtils.MergeDictionary(mergedDictionary, globalQueryParamsForThisRequest);
            }


            if (DictionaryUtils.IsNonEmptyDictionary(mergedDictionary))
            {
                queryStringBuilder.Append(NetworkPersistorUtils.GetEncodedStringFromDictionary(mergedDictionary));


                if (url.Contains("?"))
                {
                    urlBuilder.Append('&').Append(queryStringBuilder);
                }
                else
                {
                    urlBuilder.Append('?').Append(queryStringBuilder);
                }
            }
            return urlBuilder.ToString();
        }
    }

    /// <summary>
    /// class which mocks network call
    /// </summary>
    class NetworkServiceTestUtil : INetworkService
    {
        // test util instance
        private static NetworkServiceTestUtil networkServiceTestUtil = new NetworkServiceTestUtil();
        /// <summary>
        /// Counts the sends that were mocked. The callback is never invoked, so payloads are
        /// neither confirmed nor archived.
        /// </summary>
        public static int numberOfHits;

        /// <summary>
        /// constructor
        /// </summary>
        private NetworkServiceTestUtil() {
            numberOfHits = 0;
        }

        #region Instance

        /// <summary>
        /// instance for the test util
        /// </summary>
        public static NetworkServiceTestUtil Instance
        {
            get { return networkServiceTestUtil; }
        }

        #endregion

        #region INetworkService

        /// <summary>
        /// declaration for network service
        /// </summary>
        /// <param name="payload"></param>
        public void SendAsync(string payload, NetworkService.CallBack callBack)
        {
            IncrementCounter();
        }

        #endregion

        /// <summary>
        /// method to increment the corunter
        /// </summary>
        private void IncrementCounter()
        {
            // Incremented atomically because sends may run on several threads at once.
            System.Threading.Interlocked.Increment(ref numberOfHits);
        }
    }
}
