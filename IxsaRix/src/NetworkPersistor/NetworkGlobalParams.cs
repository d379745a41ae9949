using IxsaRix.LogUtils;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace IxsaRix.NetworkPersistor
{
    /// <summary>
    /// class for network global params
    /// </summary>
    class NetworkGlobalParams
    {
        /// <summary>
        /// Process-wide headers and query params that are applied to every network send.
        /// </summary>
        private Dictionary<string, string> globalHeaders;
        private Dictionary<string, string> globalQueryParams;

        /// <summary>
        /// Creates thread safe Lazy singleton instance
        /// </summary>
        /// <returns></returns>
        private static readonly Lazy<NetworkGlobalParams> lazy = new Lazy<NetworkGlobalParams>(() => new NetworkGlobalParams());

        /// <summary>
        /// Constructor
        /// </summary>
        private NetworkGlobalParams() {
            globalHeaders = new Dictionary<string, string>();
            globalQueryParams = new Dictionary<string, string>();
        }

        /// <summary>
        /// NetworkGlobalParams instance
        /// </summary>
        public static NetworkGlobalParams Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        /// <summary>
        /// method to add headers
        /// </summary>
        /// <param name="headers"></param>
        public void AddHeaders(Dictionary<string, string> headers)
        {
            LoggerUtils.Log("Adding header " + headers);
            // Writes go through the DictionaryUtils lock, but GetHeaders hands out the live map
            // unlocked, so adding during a send can break its enumeration.
            DictionaryUtils.MergeDictionary(globalHeaders, headers);
        }

        /// <summary>
        /// method to remove header
        /// </summary>
        /// <param name="headerKey"></param>
        public void RemoveHeader(string headerKey)
        {
            try
            {
                LoggerUtils.Log("removing header for header key " + headerKey);
                // Removing an absent key is a no-op; only a null key reaches the catch.
                globalHeaders.Remove(headerKey);
            }
            catch (ArgumentNullException e)
            {
                LoggerUtils.Log(e.ToString());
            }
        }

        /// <summary>
        /// method to add query params
        /// </summary>
        /// <param name="queryParameter"></param>
        public void AddQueryParams(Dictionary<string, string> queryParameter)
        {
            LoggerUtils.Log("Adding query param " + queryParameter);
            DictionaryUtils.MergeDictionary(globalQueryParams, queryParameter);
        }

        /// <summary>
        /// method to remove query param
        /// </summary>
        /// <param name="paramKey"></param>
        public void RemoveQueryParam(string paramKey)
        {
            try
            {
                LoggerUtils.Log("Removing query param for key " + paramKey);
                globalQueryParams.Remove(paramKey);
            }
            catch (ArgumentNullException e)
            {
                LoggerUtils.Log(e.ToString());
            }
        }

        /// <summary>
        /// getter for the headers
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetHeaders()
        {
            // Returns the live dictionary, not a copy, so changes by the caller affect every later
            // request.
            return globalHeaders;
        }

        /// <summary>
        /// getter for the params
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetQueryParams()
        {
            return globalQueryParams;
        }

        /// <summary>
        /// method to remove headers
        /// </summary>
        public void RemoveHeaders()
        {
            globalHeaders.Clear();
        }

        /// <summary>
        /// method to remove params
        /// </summary>
        public void RemoveQueryParams()
        {
            globalQueryParams.Clear();
        }
    }
}
