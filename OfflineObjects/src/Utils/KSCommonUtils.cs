using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using OfflineObjects;
using SDKCommons;
using SDKCommons.CommonUtility;
using System.Collections.Specialized;
using OfflineObjects.ObjectModel;
using OfflineObjects.MetadataParser.Constants;
using System.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Setup;
using System;
using System.Globalization;
using SDKCommons.Exceptions;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using System.Text.RegularExpressions;
using System.Text;
using OfflineObjects.Logger;

namespace OfflineObjects.Utils
{
    static class KSCommonUtils
    {
        private static String TAG = typeof(KSCommonUtils).Name;

        /*
         * Map for sync internal columns and their types. We can't get their types from SDKObjectArrtibute as they are not binded.
         */
        private static Dictionary<String, KSObjectAttributeDataType> syncMetaInfoDataTypeMap = new Dictionary<String, KSObjectAttributeDataType>{
		    { "konysyncchangetype", KSObjectAttributeDataType.Integer },
				{ "uploadsessionno", KSObjectAttributeDataType.Integer },
				{ "replaysequencenumber", KSObjectAttributeDataType.Integer },
				{ "konysynchashsum", KSObjectAttributeDataType.Text }
		};



        /**
         * Converts string into JSONObject
         * @param jsonString
         * @return jsonObject
         */
        internal static JObject JsonObjectFromJSONString(String jsonString)
        {
            return JsonConvert.DeserializeObject<JObject>(jsonString, Utils.JsonFormatting.FormatSettings);
        }

        /**
         * Spl replace to format Strings for sql queries
         * @param value
         * @return
         */
        internal static String EscapedValueFor(this String value)
        {
            // Doubling each single quote keeps the value a single SQL string literal, so O'Brien
            // becomes O''Brien. The caller still adds the surrounding quotes, for example through
            // StringWithSingleQuotes.
            return value.Replace("'", "''");
        }

        /**
         * Method to escape all sql query keywords in string, to make them valid column
         * names or table names - if the column / table has the same name as any sql
         * keyword
         * @param value
         * @return
         */
        internal static String EscapeSQLiteKeywordsFromString(String value)
        {
            // Square brackets make SQLite read the name as an identifier even when it is a keyword
            // like order. A name that itself contains ] is not escaped here.
            value = "[" + value + "]";
            return value;
        }

        /**
         * Helper method to print missing callback
         * @param msg
         * @param className
         */
        internal static void PrintMissingCallbackMsg(String msg, String className)
        {
            KSSyncLogger.Instance.LogInfo(String.Format("{0}: {1}", className, msg));
        }

        internal static bool IsValidString(object obj)
        {
            bool isValidStringObject = false;
            // A null argument throws here because GetType is called on it. Any non-string object
            // gives false.
            if (obj.GetType() == typeof(System.String))
            {
                if (!String.IsNullOrWhiteSpace(obj.ToString()))
                {
                    isValidStringObject = true;
                }
            }
            return isValidStringObject;
        }

        /**
         * Concatenates single quotes(') with provided string
         * @param value
         * @return "'"+value+"'"
         */
        internal static String StringWithSingleQuotes(this String value)
        {
            return "'" + value + "'";
        }

        /**
         * utility method to get last replaySequenceNumber of ObjectService
         */
        internal static int GetLastReplaySequenceNumberOfObjectService(String objectServiceName)
        {
            return KSSDKObjectService.GetInstanceByName(objectServiceName).MetaInfo.GetLastReplaySequenceNumber();
        }

        /// <summary>
        /// Builds one OrderedDictionary per input pair holding the key and its value, followed by a
        /// "dataType" entry. Returns null, not an empty list, when the input map is null or empty.
        /// </summary>
        internal static List<OrderedDictionary> ConvertToOrderedKeyValuePairs(Dictionary<string, Object> mapToBeConverted, KSObjectMetadata metadata)
        {
            KSSyncLogger.Instance.LogTrace("convertToOrderedKeyValuePairs : Start");
            List<OrderedDictionary> list = null;
            if (mapToBeConverted != null && mapToBeConverted.Count > 0)
            {
                list = new List<OrderedDictionary>();

                foreach (KeyValuePair<String, Object> itr in mapToBeConverted)
                {
                    // A null value keeps the Null type, and so does a key that is neither a
                    // metadata attribute nor a known sync column.
                    KSObjectAttributeDataType columnDataType = KSObjectAttributeDataType.Null;
                    Object value = itr.Value;

                    if (value != null)
                    {
                        if (value is JValue)
                        {
                            // The raw CLR value is unwrapped from a JValue so that the type checks
                            // and the SQL binding below see a bool or long instead of the JSON
                            // wrapper.
                            value = ((JValue)value).Value;
                        }

                        if (metadata.Attributes.Contains(itr.Key))
                        {
                            columnDataType = ((KSObjectAttribute)metadata.Attributes[itr.Key]).DataType;
                            if (columnDataType == KSObjectAttributeDataType.Boolean && value is Boolean)
                            {
                                // Boolean columns are stored as the integers 1 or 0. A string such
                                // as "true" is not converted and is passed through unchanged.
                                value = (bool)value==true ? 1 : 0;
                            }
                        }
                        else
                        {

                            /*
                        We need to handle 4 sync columns of their datatype in offline. We can't get their datatype from SDKObjectAttribute class as they are not binded.
                     */
                            if (syncMetaInfoDataTypeMap.ContainsKey(itr.Key))
                            {
                                // Internal sync columns take their type from the fixed map above.
                                columnDataType = syncMetaInfoDataTypeMap[itr.Key];
                            }

                            //Special case for BLOB and files. We don't create columns for lordevelMetaInfo columns during setup phase
                            else if (itr.Key.Contains("lordevelBlobId_"))
                            {
                                // Blob id columns are always stored as text.
                                columnDataType = KSObjectAttributeDataType.Text;
                            }
                        }
                    }

                    OrderedDictionary addedValue = new OrderedDictionary();
                    addedValue.Add(itr.Key, value);
                    addedValue.Add("dataType", columnDataType);


                    list.Add(addedValue);
                }
            }

            return list;
        }

        /**
         * Checks if the response received is valid?
         * <br> in case if we get a BaseException and if its {@link SDKError#NO_INTERNET_CONNECTION} then its an invalid response {@value false}
         *
         * @param networkException
         * @return boolean
         * @throws KSException
         */
        internal static bool IsValidResponseReceived(NetworkException networkException)
        {
            // Only the no-internet error code counts as an invalid response. A null exception or
            // any other error is treated as a valid response.
            return (networkException == null ||
                    networkException.ErrorCode != KSNetworkErrorCodes.NetworkCannotConnectToHost);
        }

        /**
         * Gets the space separated String having all Key names from the given {@link IDictionary}
         * if the {@link IDictionary} passed is null or empty then returns empty String
         *
         * @param keyValueDictionary, is Key and Value Dictionary
         * @return
         */
        public static string GetKeyNamesFromKeyValueDictionary(IDictionary<string, object> keyValueDictionary)
        {
            if (DictionaryUtility.IsNonEmptyDictionary(keyValueDictionary))
            {
                // Key names are joined with a single space, so keys a and b give "a b".
                return string.Join(" ", from key in keyValueDictionary select key.Key);
            }
            return string.Empty;
        }

        /**
         * Helper method which gives TableName that should be used to create tables in SQlite
         * NOTE: MF BAAS internally already adds Namespace. But only for table names and not for its FQN.
         * Because we cannot use table name in our OOS component. Hence even while creating tables we should use FQN + tableType instead of just tableName
         * @param fullyQualifiedName
         * @param tableType
         * @return
         */
        public static string GetSQLTableName(string fullyQualifiedName, KSTableType tableType)
        {
            if (tableType == KSTableType.Main)
            {
                return fullyQualifiedName;
            }
            else
            {
                // The table type name is appended in upper case, so fullyQualifiedName plus a
                // table type of history gives fullyQualifiedName_HISTORY. Main tables take no
                // suffix.
                return fullyQualifiedName + "_" + tableType.ToString().ToUpper();
            }
        }

        /// <summary>
        /// Either throws PRIMARY_KEY_NOT_SPECIFIED or returns true, so the result is never false.
        /// Extra keys in the dictionary are not checked here.
        /// </summary>
        internal static Boolean ArePrimaryKeyAttributeValuesPresent(Dictionary<String, Object> primaryKeysDictionary, KSObjectMetadata metadata)
        {
        	Boolean ArePrimaryKeyValuesPresent = true;
            foreach (String pkName in metadata.PrimaryKey.KeyNames)
            {
                // A key that is present but maps to null counts as missing.
                if (!primaryKeysDictionary.ContainsKey(pkName) || primaryKeysDictionary[pkName]==null)
                {
                    string msg = "primary key value is null or not present for key " + pkName + " in options";
                    KSSyncLogger.Instance.LogError("ArePrimaryKeyAttributeValuesPresent : " + msg);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDNullOrEmptyPrimaryKeyValue, "OfflineObjectsError", string.Format("{0}: {1}", "Primary key values cannot be null or empty", msg));
                }
            }
        	return ArePrimaryKeyValuesPresent;
        }

        /**
        * This method maps {@link KSSDKObjectRecordAction} to {@link KSORMObjectRecordAction}
        * See mapping in {@link KSORMObjectRecordAction}
        * @param recordActionType
        * @return
        */
        internal static int GetBaseORMActionFromRecordAction(KSSDKObjectRecordAction action)
        {
            // The three deferred actions and dontTrackIntermediateUpdates collapse into the plain
            // ORM actions. Every other action passes through as its own integer value.
            switch (action)
            {
                case KSSDKObjectRecordAction.deferredupdate:
                case KSSDKObjectRecordAction.dontTrackIntermediateUpdates:
                    return (int)KSSDKObjectRecordAction.update;
                case KSSDKObjectRecordAction.deferredcreate:
                    return (int)KSSDKObjectRecordAction.create;
                case KSSDKObjectRecordAction.deferreddelete:
                    return (int)KSSDKObjectRecordAction.delete;
                default:
                    return (int)action;

            }
        }

        /// <summary>
        /// An empty dictionary skips all checks and returns true. Otherwise every metadata key must
        /// be supplied with a non-null value, and every supplied name must be a real primary key.
        /// </summary>
        internal static bool ValidatePrimaryKeys(this Dictionary<String, Object> primaryKeyValueDictionary, KSObjectMetadata objectMetadata)
        {
            KSSyncLogger.Instance.LogInfo("Validating primary keys " + primaryKeyValueDictionary);

            if (primaryKeyValueDictionary.Count > 0)
            {
                // validate whether the primary key attributes are present or not
                try
                {
                    KSCommonUtils.ArePrimaryKeyAttributeValuesPresent(primaryKeyValueDictionary, objectMetadata);
                }
                catch (KSOfflineObjectsException offlineObjectsException)
                {
                    KSSyncLogger.Instance.LogError("Exception occured while validating primary keys " + offlineObjectsException.Message);
                    // Rethrowing with "throw e" resets the stack trace to this line.
                    throw offlineObjectsException;
                }
                catch (Exception e)
                {
                    KSSyncLogger.Instance.LogError("Exception occured while validating primary keys " + e.Message);
                    // Any other failure, such as metadata without a primary key, is reported as a
                    // setup error with the original exception kept as its inner exception.
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "Setup failed with an error", e.Message), e);

                }
                List<String> primaryKeyColumnNames = objectMetadata.PrimaryKey.KeyNames;
                foreach (String suppliedPrimaryKeyName in primaryKeyValueDictionary.Keys)
                {
                    // This check is ordinal, so a supplied name that differs from the key only in
                    // case is rejected as INVALID_DATA.
                    if (!primaryKeyColumnNames.Contains(suppliedPrimaryKeyName))
                    {
                        string msg = "primary key with name "
                                + suppliedPrimaryKeyName
                                + " is not a valid primary key";
                        KSSyncLogger.Instance.LogError(msg);
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidOptions, "OfflineObjectsError", string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types", msg));
                    }
                }
            }
            return true;
        }

        /**
         * Checks if the response received is valid?
         * <br> in case if we get a BaseException and if its {@link SDKError#NO_INTERNET_CONNECTION} then its an invalid response {@value false}
         *
         * @param baseException
         * @return boolean
         * @throws KSException
         */
        internal static bool IsValidResponseReceived(BaseException baseException)
        {
            bool isValidResponse = true;
            if (baseException != null)
            {
                // A null exception counts as valid. Only the no-internet code makes the response
                // invalid.
                isValidResponse = baseException.ErrorCode != KSNetworkErrorCodes.NetworkCannotConnectToHost;
            }
            return isValidResponse;
        }

        /**
         * Checks whether column type of record is boolean or not
         * @param record
         * @param columnName
         * @return
         */
        public static Boolean IsColumnTypeBoolean(KSSDKObjectRecord record, String columnName)
        {
            Boolean isColumnTypeBoolean = false;
            KSObjectAttribute attribute;
            // Gives false when the record is null, when the column is unknown, or when its type is
            // not Boolean. The record's ParentObject and Metadata are assumed to be non-null.
            if (record != null && DictionaryUtility.TryGetValue(record.ParentObject.Metadata.Attributes, columnName, out attribute)
                && attribute != null && (attribute.DataType == KSObjectAttributeDataType.Boolean))
            {
                isColumnTypeBoolean = true;
            }
            return isColumnTypeBoolean;
        }

        /**
         * Converts the namespace of object service to "lordevel_unnamed" if it is null or empty
         * @param namespaceName
         * @return namespace after iteration
         */
        internal static string NormalizeNamespaceName(this string namespaceName)
        {
            // Whitespace-only names are treated the same as empty ones.
            return string.IsNullOrWhiteSpace(namespaceName) ? "lordevel_unnamed" : namespaceName;
        }

        /**
         * Returns $expand value from operation objects.
         *
         * @param objectOperations Ops get $expand value from this operations object.
         *
         * @return $expand value which can be null or valid json value
         */
        internal static string GetDollarExpandValueFromObjectOperations(KSOperations objectOperations)
        {
            if (null != objectOperations)
            {
                KSOperationObject operationObject = objectOperations.GetOperationObjectByType(KSObjectOperationType.Get);
                if (null != operationObject
                        && !string.IsNullOrWhiteSpace(operationObject.DollarExpandValue))
                {
                    return operationObject.DollarExpandValue;
                }
            }
            // The documentation above says null, but an empty string is returned when there is no
            // Get operation or its $expand value is blank.
            return string.Empty;
        }

        internal static KSSDKObjectRecordAction GetSDKObjectRecordActionFromKSOperationType(this KSObjectOperationType objectOperationType)
        {
            KSSDKObjectRecordAction action;
            // Parsing goes by the enum member name and ignores case. When it fails, action is left
            // at default, which is the zero-valued member, and that value is still returned after
            // the log line.
            if (!Enum.TryParse(objectOperationType.ToString(), true, out action))
            {
                KSSyncLogger.Instance.LogInfo("Not able to parse ObjectOperationType " + objectOperationType + " to SDKObjectRecordAction " + action);
            }
            return action;
        }

        /**
         * Gets a comma separated string of all primary key including commas in the end
         * @param sdkObjectRecord
         * @return
         */
        internal static string GetPrimaryKeyConcatenatedWithCommas(KSSDKObjectRecord record)
        {
            ICollection primaryKeyAttributes = record.ParentObject.Metadata.PrimaryKey.Attributes;
            StringBuilder primaryKeyConcatenatedWithCommasStringBuilder = new StringBuilder(500);
            foreach (KSObjectAttribute objectAttribute in primaryKeyAttributes)
            {
                // Each value is followed by a comma, so keys 1 and A give "1,A,". The order
                // follows the metadata's primary key attributes.
                primaryKeyConcatenatedWithCommasStringBuilder.Append(record[objectAttribute.Name]).Append(',');
            }
            return primaryKeyConcatenatedWithCommasStringBuilder.ToString();
        }

        /**Based on ends from both parameters, add all jsonObject of 2nd into 1st object,
         * precedence of 1 goes to 2
         *
         * @param arrayOne
         * @param arrayTwo
         * @return
         */
        internal static JArray MergeArrayTwoIntoArrayOne(JArray arrayOne, JArray arrayTwo)
        {
            // arrayOne is changed in place and returned. If either argument is null, arrayOne is
            // returned unchanged, and that may itself be null.
            if (null != arrayOne && null != arrayTwo)
            {
                for (int i = 0; i < arrayTwo.Count; i++)
                {
                    arrayOne.Add(arrayTwo[i]);
                }
            }
            return arrayOne;
        }

        /**
         * This method maps {@link KSSDKObjectRecordAction} to {@link KSORMObjectRecordAction}
         * See mapping in {@link KSORMObjectRecordAction}. Note that this method takes
         * action code as a primitive int, this is useful if we don't use
         * KSSDKObjectRecordAction, like in syncDirect.
         * @param recordActionType
         * @return
         */
        internal static int GetBaseORMActionFromRecordActionCode(int recordActionType)
        {
            // An unknown code makes GetActionType throw before the switch runs.
            switch (GetActionType(recordActionType))
            {
                case KSSDKObjectRecordAction.deferredupdate:
                case KSSDKObjectRecordAction.dontTrackIntermediateUpdates:
                    return (int)KSSDKObjectRecordAction.update;
                case KSSDKObjectRecordAction.deferredcreate:
                    return (int)KSSDKObjectRecordAction.create;
                case KSSDKObjectRecordAction.deferreddelete:
                    return (int)KSSDKObjectRecordAction.delete;
                default:
                    // Codes that are not deferred come back unchanged.
                    return recordActionType;
            }
        }

        /// <summary>
        /// Finds the enum member whose integer value equals actionCode. Throws PROGRAMMING_ERROR
        /// when no member matches.
        /// </summary>
        internal static KSSDKObjectRecordAction GetActionType(int actionCode)
        {
            KSSDKObjectRecordAction? action= null;
            try
            {
                foreach (KSSDKObjectRecordAction item in Enum.GetValues(typeof(KSSDKObjectRecordAction)))
                {
                    if ((int)item == actionCode)
                    {
                        action = item;
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Invalid action found: " + actionCode);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidObjectRecordAction,"OfflineObjectsError", String.Format("{0}: {1}", "Invalid record action", actionCode), e );
            }

            if (!action.HasValue)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidObjectRecordAction, "OfflineObjectsError", String.Format("{0}: {1}", "Invalid record action", actionCode));
            }
            else
            {
                return action.Value;
            }
        }

        internal static Boolean ValidateSQLQueryString(String query)
        {
            if (String.IsNullOrWhiteSpace(query))
            {
                string msg = "sqlQueryString is null,empty string.";


                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidGetSQLQuery, "OfflineObjectsError", string.Format("{0}: {1}", "Supplied sql query is invalid or contains operations that are not meant for retrieving results. For ex. operations that modify the state of the database are not allowed through this method - INSERT, UPDATE, DROP etc", msg));
            }

            //Remove escaped sql keywords(table name, column name etc) in brackets or double quotes,
            //so that regex match fails only for actual keywords
            String queryStringWithoutEscapedKeywordsOrStringConstants = query;
            // Removes bracketed identifiers and double-quoted text first, so a name such as
            // [update] does not trip the keyword check. Single-quoted literals are left in place,
            // so 'delete' in a value is still rejected.
            String fieldToBeReplacedRegex = @"('(?:[^']|'')*'|\[(.*?)\]|""(.*?)"")";
            queryStringWithoutEscapedKeywordsOrStringConstants = Regex.Replace(queryStringWithoutEscapedKeywordsOrStringConstants, fieldToBeReplacedRegex, m => m.Value.StartsWith("'") ? m.Value : "");

            String matchStringFoundInQueryRegex
                    = @"(?i).*?\b(INSERT|UPDATE|DELETE|ALTER|CREATE|BEGIN|USING|DROP|PRAGMA|VACUUM|ATTACH|DETACH|REPLACE(?!\s*\()|REINDEX|ANALYZE)\b.*?";
            if (Regex.IsMatch(queryStringWithoutEscapedKeywordsOrStringConstants, matchStringFoundInQueryRegex))
            {
                string msg = "sqlQueryString contains keywords that alters the state of the database.";
                
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidGetSQLQuery, "OfflineObjectsError", string.Format("{0}: {1}", "Supplied sql query is invalid or contains operations that are not meant for retrieving results. For ex. operations that modify the state of the database are not allowed through this method - INSERT, UPDATE, DROP etc", msg));
            }
            return true;
        }

        internal static Boolean IsSetUpSuccessful()
        {
            Boolean setupSuccess = false;
            KSSetupStatus setupStatus = KSSetupManager.Instance.SetupStatus;
            // Setup counts as successful only when no object service failed and at least one
            // succeeded. In every other case the method throws, so it never returns false.
            if (setupStatus.FailedObjectServices.Count == 0 && setupStatus.SuccessfulObjectServices.Count > 0)
            {
                setupSuccess = true;
                KSSyncLogger.Instance.LogTrace("Setup is successful");
            }
            else
            {
                KSSyncLogger.Instance.LogError("Setup is not performed. There are no object services to sync.");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.ApplicationSyncNoObjectServicesFound, "OfflineObjectsError", "Setup is not performed. There are no object services to sync.");
            }
            return setupSuccess;
        }

        internal static Dictionary<String, Object> GetUserInfo(KSSDKObjectService sdkObjectService, KSOfflineObjectsException offlineObjectsException)
        {
            Dictionary<String, Object> userInfo = new Dictionary<String, Object>();
            if (offlineObjectsException.UserInfo!=null)
            {
                // The exception's own UserInfo is nested under its own key rather than merged into
                // the result.
                userInfo.Add("internalUserInfo", offlineObjectsException.UserInfo);
            }
            //UserInfo should contain the object service name for which operation is failed
            userInfo.Add("objectServiceName", sdkObjectService.Name);
            return userInfo;
        }

        internal static Dictionary<String, Object> GetUserInfo(KSSDKObject sdkObject, KSOfflineObjectsException offlineObjectsException)
        {
            Dictionary<String, Object> userInfo = new Dictionary<String, Object>();
            if (offlineObjectsException.UserInfo != null)
            {
                userInfo.Add("internalUserInfo", offlineObjectsException.UserInfo);
            }
            //UserInfo should contain KSSDKObject Object for which operation is failed
            userInfo.Add("objectname", sdkObject.Metadata.FullyQualifiedName);
            return userInfo;
        }

        /**This method gets current timestamp as string in dd:MM:yyyy HH:mm:ss format
         * EX: "05:06:2016 17:33:24"
         * @return
         */
        public static String GetCurrentTimeStampAsString()
        {
            // Uses local time, and the format puts the day before the month and separates the date
            // parts with colons. The invariant culture keeps the digits and separators the same
            // across locales.
            return DateTime.Now.ToString("dd:MM:yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /**This method generates the Random GUID string
         *
         * @return
         */
        public static String GenerateUniqueGUIDString()
        {
            // The GUID is given in the default "D" format, which is 36 lowercase characters with
            // hyphens.
            return Guid.NewGuid().ToString();
        }
    }
}
