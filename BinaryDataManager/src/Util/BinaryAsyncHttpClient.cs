using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Web.Http;

namespace BinaryDataManager.Util
{
    /// <summary>
    /// Gets the HTTP response for a completed request; NetworkTask implements it.
    /// </summary>
    internal interface OnResponseCallback
    {
        void onHttpResponse();
    }

    /// <summary>
    /// Kinds of response body; None is zero.
    /// </summary>
    public enum HttpResponseType
    {
        None = 0,
        Text = 1,
        Json = 2,
        Document = 3,
        RawData = 4
    }

    /// <summary>
    /// The members a download task reads the response of its request with; SendRequest leaves
    /// status 0 and the failure as reason when no response came.
    /// </summary>
    partial class BinaryAsyncHttpClient
    {
        private int timeout;

        public BinaryAsyncHttpClient(string blobId) : this()
        {
        }

        public byte[] GetResponse()
        {
            return ResponseMessage.Content == null ? new byte[0] : ResponseMessage.Content.ReadAsBufferAsync().AsTask().Result.ToArray();
        }

        public int GetStatusCode()
        {
            return (int)ResponseMessage.StatusCode;
        }

        /// <summary>
        /// The value of a response or content header, name compared without case; null when absent.
        /// </summary>
        public string getResponseHeader(string name)
        {
            string value = null;
            if (ResponseMessage.Headers.TryGetValue(name, out value))
            {
                return value;
            }
            if (ResponseMessage.Content != null && ResponseMessage.Content.Headers.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        public void Dispose()
        {
            RequestMessage?.Dispose();
            ResponseMessage?.Dispose();
        }
    }
}
