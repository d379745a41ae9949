/*
 * Provides the helpers NetworkCore relies on. These check query values and option types before a
 * call, turn a dictionary into an escaped query string, deliver results to a callback and wrap
 * arbitrary exceptions as NetworkException. Most of the checks either return false or throw a
 * NetworkException with GenericNetworkError, so callers can route every failure through the same
 * callback path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SDKCommons.CommonUtility;
using SDKCommons.Database.Constants;
using SDKCommons.Exceptions;

namespace SDKCommons.Network
{
    class NetworkHelper
    {
        /// <summary>
        /// The dictionary must not be null, since its Values are enumerated directly. An empty
        /// dictionary yields true, and any null, empty or whitespace-only value yields false.
        /// </summary>
        public static bool ValidateQueryParams(Dictionary<string, string> queryParams)
        {
            foreach (string value in queryParams.Values)
            {
                if (String.IsNullOrWhiteSpace(value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only values are escaped with Uri.EscapeDataString; keys are appended as given. Example:
        /// {"a":"1","b":"x y"} builds "a=1&amp;b=x%20y&amp;" and the trailing '&amp;' is removed,
        /// giving "a=1&amp;b=x%20y".
        /// </summary>
        public static string GetEncodedStringFromDictionary(Dictionary<string, string> queryParamsToBeSent)
        {
            StringBuilder queryString = new StringBuilder("");
            foreach (KeyValuePair<string, string> entry in queryParamsToBeSent)
            {
                // If escaping any value fails, the whole string is abandoned and a
                // NetworkException is thrown rather than the entry being skipped.
                try
                {
                    queryString.Append(entry.Key).Append('=').Append(Uri.EscapeDataString(entry.Value));
                    queryString.Append('&');
                }
                catch (Exception encodingException)
                {
                    NetworkLogger.Instance.LogWarning("Error while encoding params. So we are ignoring the  params with name: " + entry.Key);
                    NetworkLogger.Instance.LogDebug("value: " + encodingException.ToString());
                    throw new NetworkException(NetworkErrorCodes.GenericNetworkError, ErrorDomains.NetworkError, "Error while encoding string from dictionary.", null);
                }
            }
            // Removes the trailing '&' after the last pair; an empty dictionary leaves the builder
            // empty and returns "".
            int length = queryString.Length;
            if (length > 0)
            {
                queryString.Remove(length - 1, 1);
            }
            return queryString.ToString();
        }


        /// <summary>
        /// Validates the network options provided by the user
        /// </summary>
        /// <param name="options">Options.</param>
        internal static void ValidateOptions(Dictionary<string, Object> options)
        {
            // A null options dictionary counts as valid, since every option is optional.
            if (options == null)
            {
                return;
            }
            string errorMessage = null;

            // 1. Validate the Message Integrity flag (skipMessageIntegrity) is a valid bool or not.
            object skipMessageIntegrityCheck = false;
            // Only the skipMessageIntegrity option is checked; MessageIntegrityManager later reads
            // it as a bool, so any other type is rejected here with an exception.
            if (options.ContainsKey(NetworkConstants.SkipMessageIntegrity))
            {
                options.TryGetValue(NetworkConstants.SkipMessageIntegrity, out skipMessageIntegrityCheck);
                if (!(skipMessageIntegrityCheck is bool))
                {
                    errorMessage = "Integrity flag " + NetworkConstants.SkipMessageIntegrity + " should be a valid bool data type.";
                    NetworkLogger.Instance.LogError(errorMessage);
                    throw new NetworkException(NetworkErrorCodes.GenericNetworkError, ErrorDomains.NetworkError, errorMessage);
                }
            }
        }

        /// <summary>
        /// Checks if the callback is defined and invokes the callback with response data and exception.
        /// </summary>
        /// <param name="networkCallback">Network callback.</param>
        /// <param name="responseDictionary">Response dictionary.</param>
        /// <param name="networkException">Network exception.</param>
        public static void CheckAndInvokeNetworkCallback(NetworkCallback.OnNetworkResponseReceived networkCallback, object responseDictionary, NetworkException networkException)
        {
            // With no callback the response and any exception are dropped after a warning is
            // logged.
            if (networkCallback != null)
            {
                networkCallback(responseDictionary, networkException);
            }
            else
            {

                NetworkLogger.Instance.LogWarning("Callback not provided.");
            }
        }

        /// <summary>
        /// Converts the exception to network exception.
        /// </summary>
        /// <returns>The network exception.</returns>
        /// <param name="exception">Exception.</param>
        public static NetworkException ConvertToNetworkException(Exception exception)
        {
            // Produces a message such as "An error occurred in the network layer: <original
            // message>" and passes the original exception along as the last argument.
            return new NetworkException(NetworkErrorCodes.GenericNetworkError, ErrorDomains.NetworkError,
                                        string.Format("{0}: {1}", NetworkErrorMessages.GenericNetworkError, exception.Message), exception);
        }

        public static bool IsValidGlobalRequestParamType(String paramType)
        {
            // The comparison is ordinal and case-sensitive against the string values of
            // GlobalRequestType.Headers and GlobalRequestType.QueryParams; any other text returns
            // false.
            if (!paramType.Equals(StringEnum.GetStringValue(GlobalRequestType.Headers)) && !paramType.Equals(StringEnum.GetStringValue(GlobalRequestType.QueryParams)))
            {
                NetworkLogger.Instance.LogDebug("Invalid global request parameter type passed.");
                return false;
            }
            return true;
        }
    }
}
