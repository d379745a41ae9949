/*
 * Checks whether the options dictionary carries a usable encryption key, returning true only when
 * the "deviceDbEncryptionKey" entry is a non-empty string and throwing when it has another type.
 */
namespace SDKCommons.Database
{
    using System.Collections.Generic;
    using Exceptions;
    using Logger;
    using CommonUtility;


    internal class DatabaseUtility
    {
        /// <summary>
        /// Validates the given connectiong properties
        /// </summary>
        /// <param name="options">Used to pass encryption key to the native layer</param>
        internal static bool AreConnectionOptionsValid(Dictionary<string, object> options)
        {
            bool validOptionsFound = false;
            if (options != null && options.ContainsKey("deviceDbEncryptionKey"))
            {
                object dbEncryptionKey = options["deviceDbEncryptionKey"];
                // The null/empty test runs before the type test, so a non-string key whose
                // ToString() is empty returns false instead of throwing.
                if (dbEncryptionKey == null || dbEncryptionKey.ToString() == string.Empty)
                {
                    LoggerUtility.Instance.LogWarning("Encryption key sent is either null/empty");
                    return false;
                }
                else if (dbEncryptionKey.GetType() != typeof(string))
                {
                    LoggerUtility.Instance.LogFatal("Encryption key sent is not of type string");
                    // A key of the wrong type is raised as an error rather than reported as false.
                    throw new DatabaseException(DatabaseErrorCodes.SyncInvalidEncryptionKey, ErrorDomains.DatabaseError, "Database encryption passphrase must be of type string");
                }
                validOptionsFound = true;
            }

            // Stays false when options is null or has no key entry.
            return validOptionsFound;
        }
    }
}
