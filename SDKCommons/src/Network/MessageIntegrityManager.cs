using System;
using System.Collections.Generic;
using SDKCommons.CommonUtility;

namespace SDKCommons.Network
{
    /// <summary>
    /// This is a singleton class, which provides service to add and remove HTTP Message Integrity.
    /// </summary>
    public class MessageIntegrityManager
    {
        static bool isHTTPMessageIntegrityEnabled = false;
        static readonly Lazy<MessageIntegrityManager> lazy = new Lazy<MessageIntegrityManager>(() => new MessageIntegrityManager());
        static Dictionary<string, object> PropertiesForIntegrityCheck { get; set; }
        static object LockForSettingIntegrity = new object();

        public static MessageIntegrityManager Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private MessageIntegrityManager() { }

        /// <summary>
        /// Enables HTTP Message Integrity.
        /// </summary>
        public static void SetIntegrityCheck(Dictionary<string, Object> properties)
        {
            lock (LockForSettingIntegrity)
            {
                if (MessageIntegrityHelper.ValidateHTTPMessageIntegrityProperties(properties))
                {
                    isHTTPMessageIntegrityEnabled = true;
                    PropertiesForIntegrityCheck = properties;
                    NetworkLogger.Instance.LogDebug("Message integrity enabled.");
                }
            }
        }

        /// <summary>
        /// Disables HTTP Message Integrity
        /// </summary>
        public static void RemoveIntegrityCheck()
        {
            lock (LockForSettingIntegrity)
            {
                isHTTPMessageIntegrityEnabled = false;
                PropertiesForIntegrityCheck = null;
                NetworkLogger.Instance.LogDebug("Message integrity disabled.");
            }
        }

        /// <summary>
        /// Checks if the user wants to send integrity header and adds request hashcode in the header
        /// </summary>
        /// <param name="httpRequest">HTTP request.</param>
        /// <param name="options">Options.</param>
        internal static void CheckAndAddMessageIntegrityToRequest(HttpRequest httpRequest, Dictionary<string, Object> options)
        {
            if (IsHTTPMessageIntegrityEnabledForRequest(httpRequest, options))
            {
                AddMessageIntegrityToRequest(httpRequest);
            }
        }

        /// <summary>
        /// Adds the message integrity to request.
        /// </summary>
        /// <param name="request">Request.</param>
        private static void AddMessageIntegrityToRequest(HttpRequest request)
        {
            String messageIntegrityString = MessageIntegrityHelper.GenerateRequestHeaderForIntegrity(request.Body, MessageIntegrityManager.PropertiesForIntegrityCheck);
            request.SetRequestHeaders(DictionaryUtility.GetValueForKey(MessageIntegrityManager.PropertiesForIntegrityCheck, NetworkConstants.HeaderName) as String, messageIntegrityString);
        }

        /// <summary>
        /// Checks if the integrity needs to be added to the request.
        /// </summary>
        /// <returns><c>true</c>, if message integrity is enabled for request, <c>false</c> otherwise.</returns>
        /// <param name="request">Request.</param>
        /// <param name="options">Options.</param>
        private static bool IsHTTPMessageIntegrityEnabledForRequest(HttpRequest request, Dictionary<string, Object> options)
        {
            if (!SkipMessageIntegrity(options) && isHTTPMessageIntegrityEnabled && MessageIntegrityHelper.IsIntegrityCheckRequiredForURL(request.request.RequestUri.Host, PropertiesForIntegrityCheck))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks in options if key skipMessageIntegrity is true.
        /// </summary>
        /// <returns><c>true</c>, if we need to skip message integrity, <c>false</c> otherwise.</returns>
        /// <param name="options">Options.</param>
        static bool SkipMessageIntegrity(Dictionary<string, Object> options)
        {
            bool skipMessageIntegrity = false;

            DictionaryUtility.TryGetValue(options, NetworkConstants.SkipMessageIntegrity, out skipMessageIntegrity);

            return skipMessageIntegrity;
        }

        /// <summary>
        /// Checks if Message integrity need to be validated for the response sent by the server.
        /// Condition - In flags validateResponse is true and skip integrity check is false.
        /// </summary>
        /// <returns><c>true</c>, if message integrity enabled for response sent for request, <c>false</c> otherwise.</returns>
        /// <param name="request">Request.</param>
        /// <param name="options">Options.</param>
        internal static bool IsHTTPMessageIntegrityEnabledForResponseSentForRequest(HttpRequest request, Dictionary<string, Object> options)
        {
            bool skipIntegrityCheck = false;
            if (DictionaryUtility.TryGetValue(options, NetworkConstants.SkipMessageIntegrity, out skipIntegrityCheck) && skipIntegrityCheck)
            {
                return false;
            }

            if (isHTTPMessageIntegrityEnabled && MessageIntegrityHelper.IsIntegrityCheckRequiredForURL(request.request.RequestUri.Host, PropertiesForIntegrityCheck))
            {
                bool validateResponse = false;
                if (DictionaryUtility.TryGetValue(PropertiesForIntegrityCheck, NetworkConstants.ValidateResponse, out validateResponse))
                {
                    return validateResponse;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the HTTP message integrity for response.
        /// </summary>
        /// <returns>Successful, if the response is valid</returns>
        /// <param name="response">Response.</param>
        /// <param name="responseData">Response data.</param>
        /// <param name="request">Request.</param>
        internal static IntegrityStatus CheckHTTPMessageIntegrityForResponse(HttpResponse response, byte[] responseData, HttpRequest request)
        {
            String headerName = DictionaryUtility.GetValueForKey(MessageIntegrityManager.PropertiesForIntegrityCheck, NetworkConstants.HeaderName) as String;
            IntegrityStatus integrityStatus = IntegrityStatus.Failed;

            if (response.Headers.ContainsKey(headerName))
            {
                string uniqueRandomString = DictionaryUtility.GetValueForKey(request.Headers, headerName).Split(';')[0];
                String integrityStringForResponse = MessageIntegrityHelper.GenerateCheckSumForData(responseData, uniqueRandomString, NetworkExchangeType.Response, MessageIntegrityManager.PropertiesForIntegrityCheck);

                string[] headerKeys = DictionaryUtility.GetValueForKey(response.Headers, headerName);
                if (headerKeys != null && headerKeys.Length > 0)
                {
                    if (headerKeys[0].Equals(integrityStringForResponse))
                    {
                        NetworkLogger.Instance.LogDebug("Integrity check successful.");
                        integrityStatus = IntegrityStatus.Successful;
                    }
                }
                else
                {
                    NetworkLogger.Instance.LogDebug("Integrity check failed.");
                    integrityStatus = IntegrityStatus.Failed;
                }
            }
            else
            {
                NetworkLogger.Instance.LogError("Response headers doesn't contain integrity header.");
                integrityStatus = IntegrityStatus.Failed;
            }
            return integrityStatus;
        }
    }
}
