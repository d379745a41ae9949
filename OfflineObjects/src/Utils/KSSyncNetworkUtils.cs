/*
 * Sends sync GET and POST requests through NetworkUtility with a shared header set, and turns
 * service error codes into exceptions. Both Get and Post build their headers with
 * GetConsolidatedHeaders. Each wraps the caller's sync callback in a KSNetworkResponseHandler,
 * whose OnNetworkResponseReceived is passed as the response handler. The headers read the
 * reporting params and claims token from KSSyncMFUtils, so those should be set before a request is
 * sent.
 */
using System.Collections.Generic;
using OfflineObjects.Constants;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Logger;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Network;

namespace OfflineObjects.Utils
{
    internal class KSSyncNetworkUtils
    {
        private static Dictionary<string, string> GetConsolidatedHeaders(Dictionary<string, string> headers)
        {
            var overridenheaders = new Dictionary<string, string>();
            // The method-override header is set to GET for every request, Post included.
            overridenheaders.Add("X-Http-Method-Override", "GET");
            string reportingParams = KSSyncMFUtils.ReportingParams;
            if (string.IsNullOrWhiteSpace(reportingParams))
            {
                KSSyncLogger.Instance.LogWarning("reportingParams are either null or empty");
            }
            else
            {
                overridenheaders.Add("X-Mivetia-ReportingParams", reportingParams);
            }
            var claimToken = KSSyncMFUtils.ClaimsToken;
            KSSyncLogger.Instance.LogDebug("setting token for request header");
            // The authorization header is always added, even when the token is null. Unlike for
            // reporting params, no warning is logged.
            overridenheaders.Add("X-Mivetia-Authorization", claimToken);
            // Caller headers are applied last with add-or-update, so a caller entry with the same
            // name replaces any default above. headers must not be null.
            foreach (var header in headers)
            {
                overridenheaders.AddOrUpdateDictionary(header.Key, header.Value);
            }
            return overridenheaders;
        }

        internal static void Post(string endPoint, Dictionary<string, string> headers, Dictionary<string, string> queryParams,
            string bodyString, INetworkSyncCallback networkSyncCallback, Dictionary<string, object> options)
        {
            var consolidatedHeaders = GetConsolidatedHeaders(headers);
            var networkCallback = new KSNetworkResponseHandler(networkSyncCallback);
            NetworkUtility.POST(endPoint, queryParams, consolidatedHeaders, RequestContentType.Json, bodyString, ((INetworkCallback)networkCallback).OnNetworkResponseReceived, options);
        }

        internal static void Get(string endPoint, Dictionary<string, string> headers, Dictionary<string, string> queryParams,
            INetworkSyncCallback networkSyncCallback, Dictionary<string, object> options)
        {
            var consolidatedHeaders = GetConsolidatedHeaders(headers);
            var networkCallback = new KSNetworkResponseHandler(networkSyncCallback);
            NetworkUtility.GET(endPoint, queryParams, consolidatedHeaders, ((INetworkCallback)networkCallback).OnNetworkResponseReceived, options);
        }

        //throw an exception if the error code or message is not expected.
        internal static void CheckErrorCode(int errorCode, string errorMessage)
        {
            // Either condition alone throws. Code 0 with message "x" throws, as does code 5 with a
            // blank message; only code 0 with a blank message passes.
            if (errorCode != 0 || !string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new BaseException(errorCode, "OfflineObjectsError", errorMessage, null);
            }
        }
    }
}
