using IxsaRix.LogUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace IxsaRix.NetworkPersistor
{
    /// <summary>
    /// class for holding network persistor utils
    /// </summary>
    internal static class NetworkPersistorUtils
    {
        //holds the maxBufferSize
        private static int maxBufferSize = 110;

        /// <summary>
        /// max buffer size required by archiver
        /// </summary>
        internal static int MaxBufferSize
        {
            set
            {
                // No range check is made. A value of 0 or less makes every Enqueue take from the
                // queue first, which blocks forever on an empty queue while holding the lock.
                maxBufferSize = value;
            }
            get
            {
                return maxBufferSize;
            }
        }

        /// <summary>
        /// gets or sets the url 
        /// </summary>
        internal static string URL { get; set; }

        /// <summary>
        /// ClaimsToken
        /// </summary>
        internal static string ClaimsToken { get; set; }

        /// <summary>
        /// HttpMessageHandler
        /// </summary>
        internal static HttpMessageHandler MockHandler { get; set; }

        /// <summary>
        /// method to get the encoded string from dictionary
        /// </summary>
        /// <param name="queryParamsToBeSent"></param>
        /// <returns></returns>
        public static string GetEncodedStringFromDictionary(Dictionary<string, string> queryParamsToBeSent)
        {
            // Builds "k1=v1&k2=v2". Only values are percent-escaped; keys are appended as they
            // are.
            StringBuilder sbForEncoding = new StringBuilder("");

            foreach (var queryEntry in queryParamsToBeSent)
            {
                try
                {
                    // If escaping fails, for example on a null value, "key=" has already been
                    // appended, leaving a stray fragment in the output.
                    sbForEncoding.Append(queryEntry.Key).Append('=').Append(Uri.EscapeDataString(queryEntry.Value));
                    sbForEncoding.Append('&');
                }
                catch (Exception e)
                {
                    LoggerUtils.Log("Error while encoding params. So we are ignoring the  params with name: " + queryEntry.Key);
                    LoggerUtils.Log("value: " + e.ToString());
                }
            }

            int sbfLength = sbForEncoding.Length;
            
            // remove last "&"
            if (sbfLength > 0)
            {
                // Drops the trailing '&'. An empty input gives an empty string.
                sbForEncoding.Remove(sbfLength - 1, 1);
            }
            return sbForEncoding.ToString();
        }

    }
}
