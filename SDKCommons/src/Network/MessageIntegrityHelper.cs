using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SDKCommons.Network
{
    class MessageIntegrityHelper
    {
        static List<string> SupportedAlgoList = new List<string> { "MD5", "SHA1", "SHA224", "SHA256", "SHA384", "SHA512" };

        static readonly string Pattern = "^[0-9A-Z]"; // Check if the character at beginning is a number/Capital Character

        /// <summary>
        /// Gets the checksum for the data by - {requestType}:{salt for the algorithm}:{unique random string} ; hashcode for the network call content
        /// </summary>
        public static String GenerateCheckSumForData(byte[] data, string uniqueRandomString, NetworkExchangeType networkExchangeType, Dictionary<string, object> propertiesForIntegrityCheck)
        {
            string from = string.Empty;

            if (data == null || data.Length == 0)
            {
                from = InternalConstants.EmptyBody;
            }
            else
            {
                from = GetHash(data, propertiesForIntegrityCheck[NetworkConstants.Algo].ToString());
            }

            string str;
            if (networkExchangeType == NetworkExchangeType.Request)
            {
                str = "Request" + ":" + propertiesForIntegrityCheck[NetworkConstants.Salt] + ":" + uniqueRandomString + ":" + @from;
            }
            else
            {
                str = "Response" + ":" + propertiesForIntegrityCheck[NetworkConstants.Salt] + ":" + uniqueRandomString + ":" + @from;
            }

            try
            {
                return GetHash(Encoding.UTF8.GetBytes(str), propertiesForIntegrityCheck[NetworkConstants.Algo].ToString());
            }
            catch (EncoderFallbackException exception)
            {
                NetworkLogger.Instance.LogError("Error occured while Getting checksum", exception.ToString(), nameof(GenerateCheckSumForData));
            }
            return null;
        }

        /// <summary>
        /// Forms the header for request to be sent in the HTTP - {unique random string};data - hashcode for the network call content
        /// </summary>
        public static String GenerateRequestHeaderForIntegrity(byte[] data, Dictionary<string, object> propertiesForIntegrityCheck)
        {
            string uniqueRandomString = GetUniqueRandomString();
            String str = GenerateCheckSumForData(data, uniqueRandomString, NetworkExchangeType.Request, propertiesForIntegrityCheck);
            StringBuilder builder = new StringBuilder();
            builder.Append(uniqueRandomString).Append(";").Append(str);
            return builder.ToString();
        }

        /// <summary>
        /// Checks if the integrity check is required for the URl specified in message integrity properties
        /// </summary>
        /// <returns><c>true</c>, if integrity check is required for URL, <c>false</c> otherwise.</returns>
        /// <param name="url">Host name of the URL to check for</param>
        /// <param name="propertiesForIntegrityCheck">Properties for integrity check.</param>
        public static bool IsIntegrityCheckRequiredForURL(string url, Dictionary<string, object> propertiesForIntegrityCheck)
        {
            bool result = false;

            if (string.IsNullOrWhiteSpace(url) || propertiesForIntegrityCheck == null)
            {
                result = false;
            }
            else
            {
                IList list = DictionaryUtility.GetValueForKey(propertiesForIntegrityCheck, NetworkConstants.HostNamesList) as IList;

                if (list == null || list.Count == 0)
                {
                    result = true;
                }
                else
                {
                    foreach (String item in list)
                    {
                        if (item.StartsWith("*."))
                        {
                            url = url.ToLower();

                            if (url.EndsWith(item.Substring(1)))
                            {
                                result = true;
                            }
                        }
                        else if (item.Equals(url, StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the unique random string - random length of characters between 8-16 [ Consists of numbers or capital letters]
        /// </summary>
        /// <returns>The unique random string.</returns>
        private static String GetUniqueRandomString()
        {
            int random = new Random().Next(9);
            char[] ch = new char[8 + random];
            String str = Guid.NewGuid().ToString().ToUpper();
            int size = str.Length;

            for (int i = 0, j = 0; j < 8 + random && i < size; i++)
            {
                if (System.Text.RegularExpressions.Regex.Match(str[i].ToString(), Pattern).Success)
                {
                    ch[j++] = str[i];
                }
            }
            return new string(ch);
        }

        /// <summary>
        /// Gets the hash for the data and algorithm provided in the properties
        /// </summary>
        /// <returns>The hash.</returns>
        /// <param name="message">Message.</param>
        /// <param name="algorithm">Algorithm.</param>
        static string GetHash(byte[] message, string algorithm)
        {
            try
            {
                byte[] hashChecks;
                using (HashAlgorithm hasher = HashAlgorithm.Create(algorithm))
                {
                    hashChecks = hasher.ComputeHash(message);
                }
                return BitConverter.ToString(hashChecks).Replace("-", string.Empty);
            }
            catch (Exception exception)
            {
                NetworkLogger.Instance.LogError("Error occured while calculating HASH", exception.ToString(), nameof(GetHash));
            }
            return null;
        }

        /// <summary>
        /// Checks if the algo listed in the properties is valid
        /// </summary>
        /// <returns><c>true</c>, if algo valid was ised, <c>false</c> otherwise.</returns>
        /// <param name="properties">Properties.</param>
        internal static bool IsAlgoValid(Dictionary<string, Object> properties)
        {
            if (!DictionaryUtility.TryGetValue(properties, NetworkConstants.Algo, out string algo) || string.IsNullOrWhiteSpace(algo) || HashAlgorithm.Create(algo) == null)
            {
                string errorMsg = NetworkErrorMessages.InvalidMessageIntergrityProperties +
                    "Algorithm sent is not a valid.";
                NetworkLogger.Instance.LogError(errorMsg);
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Checks if the salt listed in the properties is valid
        /// </summary>
        /// <returns><c>true</c>, if salt is valid was ised, <c>false</c> otherwise.</returns>
        /// <param name="properties">Properties.</param>
        internal static bool IsSaltValid(Dictionary<string, Object> properties)
        {
            if (!DictionaryUtility.TryGetValue(properties, NetworkConstants.Salt, out string salt) || string.IsNullOrWhiteSpace(salt))
            {
                String errorMsg = NetworkErrorMessages.InvalidMessageIntergrityProperties +
                    "Properties sent should contain the key 'salt' with a valid string as the value.";
                NetworkLogger.Instance.LogError(errorMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the header name listed in the properties is valid
        /// </summary>
        /// <returns><c>true</c>, if header name is valid was ised, <c>false</c> otherwise.</returns>
        /// <param name="properties">Properties.</param>
        internal static bool IsHeaderNameValid(Dictionary<string, Object> properties)
        {
            if (!DictionaryUtility.TryGetValue(properties, NetworkConstants.HeaderName, out string headerName) || string.IsNullOrWhiteSpace(headerName))
            {
                String errorMsg = NetworkErrorMessages.InvalidMessageIntergrityProperties +
                    "Properties sent should contain the key 'headerName' with a valid string as the value.";
                NetworkLogger.Instance.LogError(errorMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the validate response key listed in the properties is valid
        /// </summary>
        /// <returns><c>true</c>, if validate response was ised, <c>false</c> otherwise.</returns>
        /// <param name="properties">Properties.</param>
        internal static bool IsValidateResponse(Dictionary<string, Object> properties)
        {
            if (!DictionaryUtility.TryGetValue(properties, NetworkConstants.ValidateResponse, out object validateResponse) || !(validateResponse is Boolean))
            {
                String errorMsg = NetworkErrorMessages.InvalidMessageIntergrityProperties +
                    "Validate response flag 'validateResp' should be a valid Boolean data type.";
                NetworkLogger.Instance.LogError(errorMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if the host names listed in the properties are valid
        /// </summary>
        /// <returns><c>true</c>, if host names list was ised, <c>false</c> otherwise.</returns>
        /// <param name="properties">Properties.</param>
        internal static bool IsHostNamesList(Dictionary<string, Object> properties)
        {
            if (DictionaryUtility.TryGetValue(properties, NetworkConstants.HostNamesList, out object hostNamesList))
            {
                if (!(hostNamesList is IList))
                {
                    String errorMsg = NetworkErrorMessages.InvalidMessageIntergrityProperties +
                        "Host name list sent in the message integrity properties should be of type ArrayList.";
                    NetworkLogger.Instance.LogError(errorMsg);
                    return false;
                }
                else if ((hostNamesList as IList).Cast<object>().Any(x => !(x is String) || string.IsNullOrWhiteSpace((String)x)))
                {
                    String errorMsg = NetworkErrorMessages.InvalidMessageIntergrityProperties +
                        "Host names sent in host name list of the message integrity properties should be of type String.";
                    NetworkLogger.Instance.LogError(errorMsg);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Validates the HTTP message integrity properties supplied
        /// If valid , returns true, else throws a SDKCommons.Exceptions.NetworkException
        /// </summary>
        /// <returns><c>true</c>, if the properties are valid.</returns>
        /// <param name="properties">Properties.</param>
        internal static bool ValidateHTTPMessageIntegrityProperties(Dictionary<string, Object> properties)
        {
            if (IsAlgoValid(properties) && IsSaltValid(properties) && IsHeaderNameValid(properties) && IsValidateResponse(properties) && IsHostNamesList(properties))
            {
                NetworkLogger.Instance.LogInfo("Properties sent for HTTP Message Integrity is valid.");
                return true;
            }
            throw new NetworkException(NetworkErrorCodes.InvalidMessageIntergrityProperties, ErrorDomains.NetworkError,
                                       NetworkErrorMessages.InvalidMessageIntergrityProperties, null);
        }
    }
}
