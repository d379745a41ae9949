/*
 * Fetches a metadata JSON document over the network for the task pipeline. ValidateInput must run
 * first: it checks the input context and stores the version that Execute sends as a header.
 * Execute starts an asynchronous GET with this task as the callback, so the task ends only in
 * OnNetworkResponseReceived. That callback either stores the response text in the output context
 * and marks the task ended, or wraps the network failure and raises it as a task error.
 */
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Logger;
using OfflineObjects.Utils;
using SDKCommons.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using TaskFramework.Constants;
using TaskFramework.Core;
using TaskFramework.Exceptions;

namespace OfflineObjects.Subtasks
{
    /// <summary>
    /// An internal class. Developers using SyncMF should not care about them.
    /// </summary>
    internal class KSGenericDataFetcherTask : KSTask, INetworkSyncCallback
    {
        internal string RequestUrl { get; private set; }
        internal string Version { get; private set; }

        /// <summary>
        /// constructor sets the base consructor's taskname parameter
        /// </summary>
        internal KSGenericDataFetcherTask()
            : base("KSGenericDataFetcherTask")
        {
        }

        /// <summary>
        /// Rejects input with an InvalidTaskInputException whose inner exception names the problem:
        /// an empty context, a missing or non-string metadata_url, a blank URL, or a null version.
        /// </summary>
        public override void ValidateInput()
        {
            if (InputContext == null || InputContext.Count == 0)
                throw new InvalidTaskInputException("KSGenericDataFetcherTask", ID, new NullReferenceException("Null/empty inputContext"));

            if (!InputContext.Keys.Contains("metadata_url"))
            {
                throw new InvalidTaskInputException("KSGenericDataFetcherTask", ID, new NotSupportedException("Could not find input parameter metadata_url"));
            }

            object temp;
            temp = (InputContext["metadata_url"]);
            // A non-string value such as a Uri object fails here even though its ToString would
            // give a usable URL.
            if (!(temp is string))
                throw new InvalidTaskInputException("KSGenericDataFetcherTask", ID, new FormatException("metadata_urlis NOT a string"));

            RequestUrl = temp.ToString();
            if (string.IsNullOrWhiteSpace(RequestUrl))
                throw new InvalidTaskInputException("KSGenericDataFetcherTask", ID, new NullReferenceException("Found null/empty value for metadata_url"));

            if (InputContext["version"] == null)
                throw new InvalidTaskInputException("KSGenericDataFetcherTask", ID, new NullReferenceException("Found null/empty value for version"));

            // Version is stored only here, so Execute sends an unset API version header if this
            // method is skipped.
            Version = InputContext["version"].ToString();
        }

        public override void Execute()
        {
            // RequestUrl is read again from the context rather than reused from validation.
            RequestUrl = InputContext["metadata_url"].ToString();
            Dictionary<string, object> settings = new Dictionary<string, object>();
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("X-Mivetia-Service-Version", "2.0");
            headers.Add("X-Mivetia-API-Version", Version);

            object queryParamsUnparsed;
            Dictionary<string, string> queryParams = null;
            // queryParams is optional; a value of any other type than Dictionary<string, string>
            // becomes null through the as cast and the request is sent without query parameters.
            InputContext.TryGetValue("queryParams", out queryParamsUnparsed);
            if (queryParamsUnparsed != null)
            {
                queryParams = queryParamsUnparsed as Dictionary<string, string>;
            }
            // Execute returns without setting State, so the task stays open until the network
            // layer calls back.
            KSSyncNetworkUtils.Get(RequestUrl, headers, queryParams, this, settings);
        }

        #region INetworkSyncCallback implementation

        void INetworkSyncCallback.OnNetworkResponseReceived(string response, NetworkException networkException)
        {
            KSSyncLogger.Instance.LogDebug("Network response received");
            if (networkException != null)
            {   
                string metadataRetrievalMessage = "Failed to retrieve network response for Object Service:  " + InputContext["objectServiceName"];
                KSSyncLogger.Instance.LogError(metadataRetrievalMessage);
                // The error code, domain and original exception are carried over, and the service
                // name is prefixed to the message, so callers can still branch on the network
                // error code.
                KSOfflineObjectsException offlineObjectsException = new KSOfflineObjectsException(networkException.ErrorCode, networkException.Domain, metadataRetrievalMessage + " " + networkException.Message, networkException);
                offlineObjectsException.UserInfo = networkException.UserInfo;
                RaiseError(offlineObjectsException);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("retrieved metadata JSON response for Object service, " + InputContext["objectServiceName"]);
                // Later tasks read the raw JSON from the output context under metadataJSONString.
                outputContext.Add("metadataJSONString", response);
                State = TaskState.Ended;
            }
        }

        #endregion
    }
}
