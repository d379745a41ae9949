/*
 * Turns a raw network callback into a sync-layer callback. On success it takes the HTTP response
 * out of the result dictionary, decodes the body as UTF-8, and checks first the integrity status
 * and then the JSON "opstatus" field. On transport failure it attaches the HTTP status code to the
 * incoming exception. Either way it makes exactly one call to the wrapped INetworkSyncCallback,
 * passing the body string (null when there is no body or the transport failed) and an exception
 * (null when every check passed).
 */
using System;
using System.Collections.Generic;
using System.Text;
using OfflineObjects.Logger;
using SDKCommons.Network;
using SDKCommons.Exceptions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using SDKCommons.CommonUtility;
using OfflineObjects.Constants;

namespace OfflineObjects.Interfaces.Handlers
{
    class KSNetworkResponseHandler : INetworkCallback
    {
        /// <summary>
        /// The sync-layer callback that receives every outcome; it is set once in the constructor.
        /// </summary>
        INetworkSyncCallback syncNetworkCallback;

        internal KSNetworkResponseHandler(INetworkSyncCallback networkSyncCallback)
        {
            this.syncNetworkCallback = networkSyncCallback;
        }

        /// <summary>
        /// This is an explicit interface implementation, so it can only be reached through
        /// INetworkCallback. A null exception means the transport succeeded.
        /// </summary>
        void INetworkCallback.OnNetworkResponseReceived(object obj, NetworkException exception)
        {            
            // This stays null only when the response passes every check below; otherwise it holds
            // the error that is forwarded at the end.
            NetworkException networkException = null;
            String response = null;

            if (exception == null)
            {
                // Any other payload type, including null, falls to the else branch and is reported
                // as NWInvalidResponseObject.
                if (obj != null && obj is Dictionary<String, Object>)
                {
                    Dictionary<String, Object> netresponseMap = obj as Dictionary<String, Object>;
                    Object responseObject;
                    // If the dictionary has no HttpResponseObject entry, this is the same
                    // invalid-response error as a bad payload.
                    if(DictionaryUtility.TryGetValue(netresponseMap, NetworkConstants.HttpResponseObject, out responseObject))
                    {
                        HttpResponse httpResponse = responseObject as HttpResponse;
                        if (httpResponse != null)
                        {
                            byte[] networkResponse = httpResponse.Body;
                            if(networkResponse != null)
                            {
                                // A null body leaves response null, so ValidateOpStatus fails to
                                // parse it and reports an invalid response object.
                                response = UTF8Encoding.UTF8.GetString(networkResponse);
                                KSSyncLogger.Instance.LogDebug("Response body of network call : " + response, "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                            }                            
                            
                            // The NotDone default counts as preserved, so a missing status entry
                            // does not block the response; only Failed does.
                            KSIntegrityCheckStatus msgIntegrityCheckStatus = KSIntegrityCheckStatus.NotDone;

                            Object integrityObject;
                            if (DictionaryUtility.TryGetValue(netresponseMap, NetworkConstants.IntegrityStatus, out integrityObject))
                            {
                                // The stored value's string form must be a KSIntegrityCheckStatus
                                // name or number for Enum.Parse to succeed.
                                msgIntegrityCheckStatus = (KSIntegrityCheckStatus)Enum.Parse(typeof(KSIntegrityCheckStatus), integrityObject.ToString());
                            }
                            else
                            {
                                KSSyncLogger.Instance.LogInfo("Failed to integrity status for key " + NetworkConstants.IntegrityStatus, "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                            }

                            //validate integrity check on response
                            if (IsMessageIntegrityPreserved(msgIntegrityCheckStatus))
                            {
                                // A false result becomes NWInvalidOpstatusFromServer. The
                                // in-progress, missing-key and parse errors thrown by
                                // ValidateOpStatus are caught below and forwarded unchanged.
                                try
                                {
                                    if (!ValidateOpStatus(response))
                                    {
                                        networkException = new NetworkException(KSSyncErrorCodes.NWInvalidOpstatusFromServer, "OfflineObjectsError", "Server responded with error opstatus", null);
                                    }
                                }
                                catch (NetworkException ex)
                                {
                                    networkException = ex;
                                }                               
                            }
                            else
                            {
                                KSSyncLogger.Instance.LogError("HTTP message integrity check failed.", "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                                networkException = new NetworkException(KSSyncErrorCodes.NWMessageIntegrityFailure, "OfflineObjectsError", "HTTP message integrity check failed.", null);
                            }
                        }
                        else
                        {
                            KSSyncLogger.Instance.LogError("No response object sent from server", "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                            networkException = new NetworkException(KSSyncErrorCodes.NWInvalidResponseObject, "OfflineObjectsError", "Network response is either null or invalid JSON", null);
                        }
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogError("No response object sent from server", "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                        networkException = new NetworkException(KSSyncErrorCodes.NWInvalidResponseObject, "OfflineObjectsError", "Network response is either null or invalid JSON", null);
                    }
                    
                }
                else
                {
                    KSSyncLogger.Instance.LogError("No response object sent from server", "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                    networkException = new NetworkException(KSSyncErrorCodes.NWInvalidResponseObject, "OfflineObjectsError", "Network response is either null or invalid JSON", null);
                }
            }
            else
            {
                // A null or empty payload skips the enrichment, and the exception is forwarded as
                // it is.
                if (DictionaryUtility.IsNonEmptyDictionary(obj))
                {
                    Object networkObject;
                    if(DictionaryUtility.TryGetValue(obj as Dictionary<String, Object>, NetworkConstants.HttpResponseObject, out networkObject) && networkObject is HttpResponse)
                    {
                        // Only an HttpResponse value reaches here, so the 'as' cast below
                        // yields a non-null object.
                        HttpResponse networkResponse = networkObject as HttpResponse;
                        // UserInfo is set to a dictionary whose only entry is the status code, for
                        // example {"httpStatus": 404}.
                        Dictionary<String, Object> httpStatusDictionary = new Dictionary<string, object>();
                        httpStatusDictionary.Add("httpStatus", networkResponse.StatusCode);

                        exception.UserInfo = httpStatusDictionary;
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogInfo("Failed to get response object with key  "+NetworkConstants.HttpResponseObject, "KSNetworkResponseHandler.cs", "OnNetworkResponseReceived");
                    }
                        
                }
               
                // In this branch the caller's own exception is always forwarded, with or without
                // the status info; response stays null.
                networkException = exception;
            }
            // This is the single exit. On an integrity or opstatus failure both arguments are
            // non-null: the decoded body and the error.
            this.syncNetworkCallback.OnNetworkResponseReceived(response, networkException);
        }

        /// <summary>
        /// Only Failed counts as a breach; NotDone and every other status pass.
        /// </summary>
        private bool IsMessageIntegrityPreserved(KSIntegrityCheckStatus integrityCheckStatus)
        {
            if (integrityCheckStatus == KSIntegrityCheckStatus.Failed)
            {
                return false; 
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Returns true for the success opstatus or any value in the inclusive partial-success
        /// range, and false for other values. It throws NetworkException for the in-progress code,
        /// a missing opstatus key, or input that cannot be parsed.
        /// </summary>
        internal bool ValidateOpStatus(String response)
        {
            Boolean isOpStatusValid = false;

            try
            {
                // Null input, malformed JSON or a non-object root such as an array throws here,
                // and the general catch below wraps it.
                JObject responseJObject = JObject.Parse(response);

                JToken opStatus;
                if (DictionaryUtility.TryGetValue(responseJObject, "opstatus", out opStatus))
                {
                    // A value that cannot convert to int throws, and that is also wrapped as an
                    // invalid response.
                    int opStatusValue = opStatus.Value<int>();
                    KSSyncLogger.Instance.LogInfo("Server responded with opstatus:  "+ opStatusValue.ToString(), "KSNetworkResponseHandler.cs", "ValidateOpStatus");

                    isOpStatusValid = (opStatusValue == KSNetworkConstants.OpstatusSuccess || (opStatusValue >= KSNetworkConstants.PartialSuccessOptstatusMinValue && opStatusValue <= KSNetworkConstants.PartialSuccessOpstatusMaxValue));

                    // The in-progress code gets its own error instead of a false return, so the
                    // caller reports NWRequestAlreadyInProgress rather than the generic
                    // invalid-opstatus error.
                    if (!isOpStatusValid && opStatusValue == KSNetworkConstants.OpstatusRequestAlreadyInProgress)
                    {
                        throw new NetworkException(KSSyncErrorCodes.NWRequestAlreadyInProgress, "OfflineObjectsError", "The upload request is already in progress", null);
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogError("Server response doesn't contain the key opstatus.", "KSNetworkResponseHandler.cs", "ValidateOpStatus");
                    throw new NetworkException(KSSyncErrorCodes.NWInvalidResponseObject, "OfflineObjectsError", string.Format("{0}: {1}", "Network response is either null or invalid JSON", "opstatus key missing in response"), null);
                }
            }
            catch (NetworkException)
            {
                // The specific NetworkExceptions thrown above are rethrown as they are so the
                // general handler below does not rewrap them.
                throw;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Error in converting response to JObject", "KSNetworkResponseHandler.cs", "ValidateOpStatus");
                // The original exception is kept as the inner exception, and its text is appended
                // to the message.
                throw new NetworkException(KSSyncErrorCodes.NWInvalidResponseObject, "OfflineObjectsError", string.Format("{0}: {1}", "Network response is either null or invalid JSON", "Error occurred while retrieving opstatus: " + e.ToString()), e);
            }

            return isOpStatusValid;
        }
    }
}
