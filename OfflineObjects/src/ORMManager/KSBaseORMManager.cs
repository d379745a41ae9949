using System;
using System.Text;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Database.QueryBuilder;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;

using System.Collections.Generic;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using System.Collections.Specialized;


namespace OfflineObjects.ORMManager
{
    /// <summary>
    /// Base class for any class that should perform an ORM operation like create, update, deleteById 
    /// </summary>
    internal abstract class KSBaseORMManager
    {
        /// <summary>
        /// This is a template method, which the sub classes should override with their specific implementation
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public abstract object Perform(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options);

        /// <summary>
        /// Template method to perform a specific db operations like insert/update/delete on history and main tables
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        protected abstract object PerformDBOperation(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options);

        /// <summary>
        /// This method gets a record in the given table by primaryKey
        /// </summary>
        /// <param name="primaryKeyValueDictionary"></param>
        /// <param name="metadata"></param>
        /// <param name="tableName"></param>
        /// <returns>
        /// A map with the record read from the table. Empty map if nothing is present in the table
        /// </returns>
        /// <exception cref="KSOfflineObjectsException">
        /// when there is any failure in db layer
        /// </exception>
        protected Dictionary<string, object> GetRecordByPK(Dictionary<string, object> primaryKeyValueDictionary,
            KSObjectMetadata metadata, string tableName)
        {
            KSSyncLogger.Instance.LogTrace("Starting GetRecordByPK");
            List<OrderedDictionary> convertedList =
                KSCommonUtils.ConvertToOrderedKeyValuePairs(primaryKeyValueDictionary, metadata);

            try
            {
                var preparedStatement = PreparedStatementBuilderFactory
                    .GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Read)
                    .AddWhereConditionMap(convertedList).Build();
                List<Dictionary<string, object>> resultList =
                    KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(preparedStatement);

                if (resultList != null && resultList.Count > 0)
                {
                    //Returns map of PK column name and value
                    return resultList[0];
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("No records present for the primaryKeys: " +
                                                  KSCommonUtils.GetKeyNamesFromKeyValueDictionary(
                                                      primaryKeyValueDictionary));
                    return new Dictionary<string, object>();
                }
            }
            catch (DatabaseException e)
            {
                KSSyncLogger.Instance.LogError("Error in reading record in table " + tableName +
                                               " for primaryKeys : " + KSCommonUtils.GetKeyNamesFromKeyValueDictionary(
                                                   primaryKeyValueDictionary));
                KSSyncLogger.Instance.LogDebug("getRecordByPK with values: " +
                                               KSCommonUtils.GetKeyNamesFromKeyValueDictionary(
                                                   primaryKeyValueDictionary));
                throw new KSOfflineObjectsException(KSSyncErrorCodes.DBGenericError, e.Domain,
                    $"{"An error occurred in the database layer"}: {e.Message}", e);
            }
        }

        /// <summary>
        /// This method add criteria in the options map so that its easier to pick it up later at
        /// building insert/update/delete prepared statement
        /// </summary>
        /// <param name="options"></param>
        internal void SetCriteriaInOptions(Dictionary<string, object> options)
        {
            if (options.ContainsKey("primaryKeys"))
            {
                DictionaryUtility.AddOrUpdateDictionary(options, "criteria",
                    KSCRUDCriteria.PrimaryKeys);
                KSSyncLogger.Instance.LogDebug(
                    $"Considering CRUD_OPTION_PRIMARY_KEYS as criteria to update. Ignoring the whereCondition and whereConditionAsAString (if provided any).");

            }
            else if (options.ContainsKey("whereCondition"))
            {
                DictionaryUtility.AddOrUpdateDictionary(options, "criteria",
                    KSCRUDCriteria.WhereConditionAsAMap);
                KSSyncLogger.Instance.LogDebug(
                    $"Considering CRUD_OPTION_WHERE_CONDITION as criteria to update. Ignoring the whereConditionAsAString (if provided any).");
            }
            else if (options.ContainsKey("whereConditionAsAString"))
            {
                DictionaryUtility.AddOrUpdateDictionary(options, "criteria",
                    KSCRUDCriteria.WhereConditionAsAString);
                KSSyncLogger.Instance.LogDebug(
                    $"Considering CRUD_OPTION_WHERE_CONDITION_AS_A_STRING as criteria to update.");
            }
            else
            {
                DictionaryUtility.AddOrUpdateDictionary(options, "criteria",
                    KSCRUDCriteria.None);
                KSSyncLogger.Instance.LogDebug($"No criteria provided to update record(s).");
            }
        }

        /// <summary>
        /// This method validates if record's data is valid or not. It validates the values against the meta data
        /// definition
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <returns>
        /// True if field in the data record is a valid one. False is there are any discrepancies in the data
        /// </returns>
        /// <exception cref="KSOfflineObjectsException">
        /// </exception>
        protected bool IsRecordDataValid(KSSDKObjectRecord sdkRecord)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            Dictionary<string, object> recordData = sdkRecord.Data;
            KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;

            foreach (KeyValuePair<string, object> pair in recordData)
            {
                string attributeName = pair.Key;
                if (objectMetadata.Attributes.Contains(attributeName))
                {
                    KSObjectAttribute attribute = objectMetadata.Attributes[attributeName] as KSObjectAttribute;
                    if (attribute == null)
                    {
                        string logMessage = $"There is no attribute with {attributeName}";
                        KSSyncLogger.Instance.LogError(logMessage);
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidAttribute, "OfflineObjectsError",
                            $"Invalid field or property found in the ORM input: {attributeName}");
                    }

                    object attributeValue = sdkRecord[attributeName];
                    if (attributeValue == null)
                    {
                        if (attribute.Nullable)
                        {
                            continue;
                        }
                        else
                        {
                            string logMessage = $"mandatory field Value cannot be null for field {attribute.Name}";
                            KSSyncLogger.Instance.LogError(logMessage);
                            throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDMandatoryColumnsMissing, "OfflineObjectsError",
                                $"Mandatory field or property missing in the ORM input: {attribute.Name}");
                        }
                    }

                    if (!KSOptionsHelper.IsValidAttribute(attribute, attributeValue))
                    {
                        return false;
                    }
                }
                else
                {
                    string logMessage = $"There is no attribute with {attributeName}";
                    KSSyncLogger.Instance.LogInfo(logMessage);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidAttribute, "OfflineObjectsError",
                        $"Invalid field or property found in the ORM input: {attributeName}");
                }
            }

            return true;
        }

        /// <summary>
        /// This method validates if referential integrity is valid for a given record
        /// </summary>
        /// <param name="sdkObjectRecord"></param>
        /// <param name="existingRecord"></param>
        /// <returns></returns>
        protected bool IsReferentialIntegrityValid(KSSDKObjectRecord sdkObjectRecord, KSSDKObjectRecord existingRecord)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            KSObjectMetadata objectMetadata = sdkObjectRecord.ParentObject.Metadata;
            KSSyncLogger.Instance.LogDebug("Validating SDK object record " + sdkObjectRecord.Data);
            List<KSRelationship> parentRelationships = objectMetadata.ParentRelationships;
            KSSyncLogger.Instance.LogDebug("parent relationships count " + parentRelationships.Count);
            HashSet<KSObjectAttribute> sourceObjectAttributes = null;
            HashSet<KSObjectAttribute> targetObjectAttributes = null;

            for (int i = 0; i < parentRelationships.Count; i++)
            {
                KSRelationship relationship = parentRelationships[i];
                KSObjectMetadata parentObjectMetadata = null;
                if (relationship.Type == KSRelationshipType.OneToMany)
                {
                    parentObjectMetadata = relationship.SourceObject;
                    sourceObjectAttributes = relationship.SourceAttributes;
                    targetObjectAttributes = relationship.TargetAttributes;
                }
                else if (relationship.Type == KSRelationshipType.ManyToOne)
                {
                    parentObjectMetadata = relationship.TargetObject;
                    sourceObjectAttributes = relationship.TargetAttributes;
                    targetObjectAttributes = relationship.SourceAttributes;
                }

                // Check #1: If all the target object attributes are nullable and if their respective values in
                // record are null, then everything is good
                if (KSValidationUtils.AreAllForeignKeySourceObjectAttributeTypesNullableAndValuesNull(
                    targetObjectAttributes, sdkObjectRecord))
                {
                    KSSyncLogger.Instance.LogWarning($"all sourceObjectAttributes {targetObjectAttributes} are nullable and their respective attribute values are null in the record {sdkObjectRecord.Data}");
                    continue;
                }
                // Check #2: Get the dependent rows of this parent
                /*
                 * If any value for foreign keys sent in this CUD operation for update and update action,
                 * read from main table, if the foreign key values were never updated
                 * then no need to check for referential integrity as its been validated before
                 */
                KSSDKObjectRecord recordToValidateIntegrityWith = sdkObjectRecord;
                if (sdkObjectRecord.Action == KSSDKObjectRecordAction.create ||
                    sdkObjectRecord.Action == KSSDKObjectRecordAction.partialupdate)
                {
                    if (!AreForeignKeyValuesUpdated(sdkObjectRecord, targetObjectAttributes))
                    {
                        continue;
                    }
                    if (!AreAllForeignKeyValuesSentForUpdate(sdkObjectRecord, targetObjectAttributes))
                    {
                        recordToValidateIntegrityWith =
                            AddForeignKeysToSDKRecord(sdkObjectRecord, existingRecord);
                    }
                }

                //Check#3 If there are dependent rows(1:M)= for the given record, if no parent rows present error out
                if (GetRelatedRecordsForGivenRecord(recordToValidateIntegrityWith, parentObjectMetadata,
                    sourceObjectAttributes, targetObjectAttributes).Count == 0)
                {
                    string keyValueString =
                        GetRelationshipTargetObjectAttributesKeyValuesAsString(recordToValidateIntegrityWith,
                            sourceObjectAttributes, targetObjectAttributes);
                    string logMessage = "There are no records in parent table " +
                        parentObjectMetadata.FullyQualifiedName + " with key value(s) " + keyValueString;
                    KSSyncLogger.Instance.LogError(logMessage);
                    throw
                        new KSOfflineObjectsException(KSSyncErrorCodes.CRUDReferentialIntegrityViolation, "OfflineObjectsError",
                            $"Foreign key constraint violation error: {logMessage}");
                }
            }

            KSSyncLogger.Instance.LogDebug("Is referential integrity valid for object record " + sdkObjectRecord.Data +
                                           " is " + true);
            return true;
        }

        /// <summary>
        /// This method validates if the where condition passed is valid or not
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        /// <exception cref="KSOfflineObjectsException"></exception>
        protected bool IsWhereConditionValid(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            if (options.ContainsKey("whereCondition"))
            {
                object whereConditionObject = options["whereCondition"];
                if (whereConditionObject == null)
                {
                    string logMessage = "whereCondition is passed as null";
                    KSSyncLogger.Instance.LogError(logMessage);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidOptions, "OfflineObjectsError",
                        "Supplied options are invalid, common causes are incorrect property name or value or data types"
                       +": "+ logMessage);
                }

                if (whereConditionObject is Dictionary<string, object>)
                {
                    KSSyncLogger.Instance.LogDebug("Validating Where Condition " + whereConditionObject);
                    Dictionary<string, object> whereCondition = (Dictionary<string, object>) whereConditionObject;
                    KSObjectMetadata metadata = (KSObjectMetadata)options["metadata"];

                    if (whereCondition.Count > 0)
                    {
                        if (metadata != null)
                        {
                            foreach (KeyValuePair<string, object> pair in whereCondition)
                            {
                                if (metadata.Attributes.Contains(pair.Key))
                                {
                                    KSObjectAttribute attribute =
                                        metadata.Attributes[pair.Key] as KSObjectAttribute;
                                    if (attribute == null)
                                    {
                                        string logMessage = $"{pair.Key} is invalid field";
                                        KSSyncLogger.Instance.LogError(logMessage);
                                        throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidAttribute, "OfflineObjectsError",
                                          "Invalid field or property found in the ORM input"+": "+ pair.Key);
                                    }

                                    if (pair.Value == null)
                                    {
                                        if (!attribute.Nullable)
                                        {
                                            string logMessage = "Mandatory field Value cannot be null for field " +
                                                                attribute.Name;
                                            KSSyncLogger.Instance.LogError(logMessage);
                                            throw new KSOfflineObjectsException(
                                                KSSyncErrorCodes.CRUDMandatoryColumnsMissing, "OfflineObjectsError",
                                                "Mandatory field or property missing in the ORM input" + ": "+ attribute.Name);
                                        }
                                    }
                                    else
                                    {
                                        KSOptionsHelper.IsValidAttribute(attribute, pair.Value);
                                    }
                                }
                            }
                        }
                        else
                        {

                            KSSyncLogger.Instance.LogError("metadata is null");
                            string logMessage = $"metadata is null";
                            throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidOptions, "OfflineObjectsError",
                                "Supplied options are invalid, common causes are incorrect property name or value or data types" + ": "+logMessage);
                        }
                    }
                }
                else
                {

                    string logMessage = $"whereCondition should be of type Dictionary";
                    KSSyncLogger.Instance.LogError(logMessage);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidOptions, "OfflineObjectsError",
                        "Supplied options are invalid, common causes are incorrect property name or value or data types" + ": " + logMessage);
                }
            }

            if (options.ContainsKey("whereConditionAsAString"))
            {
                if (!(options["whereConditionAsAString"] is string))
                {
                    string logMessage = "Value sent for WhereConditionAsAString is not an instance of string.";
                    KSSyncLogger.Instance.LogError(logMessage);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidOptions, "OfflineObjectsError",
                        "Supplied options are invalid, common causes are incorrect property name or value or data types" + ": "+ logMessage);
                }
            }

            return true;
        }
        /// <summary>
        /// This method validates change tracking attributes passed in options
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        /// <exception cref="KSOfflineObjectsException"></exception>
        protected bool AreChangeTrackingOptionsValid(Dictionary<string, object> options)
        {
            if (DictionaryUtility.IsNonEmptyDictionary(options))
            {
                AreMutuallyExclusive(options);
            
                if (KSOptionsHelper.IsValidBoolTypeOption(options, "trackChanges"))
                {
                    KSSyncLogger.Instance.LogInfo("The flag trackChanges is set for the record.");
                }
                if (KSOptionsHelper.IsValidBoolTypeOption(options,"trackIntermediateUpdates"))
                {
                    KSSyncLogger.Instance.LogInfo("The flag trackIntermediateUpdates is set for the record.");
                }
                if (KSOptionsHelper.IsValidBoolTypeOption(options,"markForUpload"))
                {
                    KSSyncLogger.Instance.LogInfo("The flag markForUpload is set for the record.");
                }
            }

            return true;
        }
        private void AreMutuallyExclusive(Dictionary<string, object> options)
        {
            bool isMEValid = true;
            string logMessage = "";
            
            if (options.ContainsKey("trackChanges"))
            {
                if (options.ContainsKey("trackIntermediateUpdates"))
                {
                   logMessage = "Provide either \"trackChanges\" or \"trackIntermediateChanges\" in options. ";
                   KSSyncLogger.Instance.LogError(logMessage);
                   isMEValid = false;
                    
                }
                if (options.ContainsKey("markForUpload"))
                {
                    logMessage += "Provide either \"trackChanges\" or \"markForUpload\" in options.";
                    KSSyncLogger.Instance.LogError(logMessage);
                    isMEValid = false;
                }

                if (!isMEValid)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDMutuallyExclusiveOptionsUsed, "OfflineObjectsError",
                    "Supplied options cannot be used together, they are mutually exclusive" + ": "+ logMessage);
                }
            }
            
            
        }
        /// <summary>
        /// This method creates list of objects containing actual data row read from the table with the
        /// given input option
        /// </summary>
        /// <param name="options"></param>
        /// <param name="metadata"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal List<Dictionary<string, object>> GetRecordsByCriteria(Dictionary<string, object> options,
            KSObjectMetadata metadata, string tableName)
        {
            KSSyncLogger.Instance.LogTrace("Start");

            try
            {
                var preparedStatement = PreparedStatementBuilderFactory
                    .GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Read);
                PreparedStatement statement = null;
                List<OrderedDictionary> convertedList;
                var criteria = KSCRUDCriteria.None;
                DictionaryUtility.TryGetValue(options, "criteria", out criteria);
                switch (criteria)
                {
                    case KSCRUDCriteria.PrimaryKeys:
                        convertedList =
                            KSCommonUtils.ConvertToOrderedKeyValuePairs(
                                DictionaryUtility.GetValueForKey(options, "primaryKeys") as
                                    Dictionary<string, object>, metadata);
                        statement = preparedStatement.AddWhereConditionMap(convertedList).Build();
                        break;
                    case KSCRUDCriteria.WhereConditionAsAMap:
                        convertedList =
                            KSCommonUtils.ConvertToOrderedKeyValuePairs(
                                DictionaryUtility.GetValueForKey(options, "whereCondition") as
                                    Dictionary<string, object>, metadata);
                        statement = preparedStatement.AddWhereConditionMap(convertedList).Build();
                        break;
                    case KSCRUDCriteria.WhereConditionAsAString:
                        string whereConditionAsString =
                            DictionaryUtility.GetValueForKey(options, "whereConditionAsAString") as
                                string;
                        statement = preparedStatement.AddWhereConditionAsString(whereConditionAsString).Build();
                        break;
                    default:
                        statement = preparedStatement.Build();
                        break;
                }

                List<Dictionary<string, object>> resultList =
                    KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(statement);

                if (resultList == null || resultList.Count == 0)
                {
                    KSSyncLogger.Instance.LogInfo("No records present in the table " + tableName);
                }

                return resultList;
            }
            catch (DatabaseException e)
            {
                KSSyncLogger.Instance.LogError(
                    "Error in reading record(s) from table " + tableName + " with the given criteria");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.DBGenericError, e.Domain,
                    $"{"An error occurred in the database layer"}: {e.Message}", e);
            }
        }

        /// <summary>
        /// This method will iterate and merge all the maps present in the given list and build an SDK object record
        /// out of it
        /// </summary>
        /// <param name="listOfDataDictionaries"></param>
        /// <param name="parentObject"></param>
        /// <returns>An instance of SDK object record, containg columnName and value of all the records read from
        /// db</returns>
        protected KSSDKObjectRecord CreateSDKRecordFromDataDictionaries(
            List<Dictionary<string, object>> listOfDataDictionaries, KSSDKObject parentObject)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            if (listOfDataDictionaries != null && listOfDataDictionaries.Count > 0)
            {
                Dictionary<string, object> recordDataDictionary = new Dictionary<string, object>();
                for (int i = 0, listSize = listOfDataDictionaries.Count; i < listSize; i++)
                {
                    object listObject = listOfDataDictionaries[i];

                    if (listObject is Dictionary<string, object>)
                    {
                        DictionaryUtility.MergeDictionary(recordDataDictionary,
                            (Dictionary<string, object>) listObject);
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogError("List contains null or datatype other than Dictionary");
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError",
                            "An error occurred in the ORM operation: " +
                            "List contains datatype null or other than Dictionary");
                    }
                }

                return new KSSDKObjectRecord(recordDataDictionary, parentObject);
            }

            KSSyncLogger.Instance.LogError("List sent for building SDKRecord invalid!");
            throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError",
                "An error occurred in the ORM operation: List sent for building SDKRecord invalid!");
        }

        /// <summary>
        /// This method builds a prepared statement to be applied on main table
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        internal PreparedStatement BuildPreparedStatementForOriginalTable(KSSDKObjectRecord sdkRecord,
            Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("buildPreparedStatementForOriginalTable : Start");
            KSObjectMetadata metadata = sdkRecord.ParentObject.Metadata;
            string originalTable = metadata.FullyQualifiedName + "_ORIGINAL";

            // Checking if record is already present, then we don't wanna do any operation
            // on original table. it will be inserted/updated only first time.

            object primaryKeyValueForRecord;
            if (DictionaryUtility.TryGetValue(options, "primaryKeys", out primaryKeyValueForRecord))
            {
                Dictionary<string, object> resultRecordMap = GetRecordByPK(
                    primaryKeyValueForRecord
                        as Dictionary<string, object>,
                    metadata, originalTable);
                if (resultRecordMap != null && resultRecordMap.Count > 0)
                {
                    KSSyncLogger.Instance.LogDebug(
                        "buildPreparedStatementForOriginalTable : Record already present in original table.");
                    return null;
                }
                else
                {
                    KSSyncLogger.Instance.LogDebug(
                        "buildPreparedStatementForOriginalTable : Record not present in original table, creating insert prepared statement.");
                }
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key primaryKeys");
            }

            return GetInsertPreparedStatement(sdkRecord, originalTable);
        }

        /// <summary>
        /// This method builds a prepared statement for history table
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        internal virtual PreparedStatement BuildPreparedStatementForHistoryTable(KSSDKObjectRecord sdkRecord,
            Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace(" buildPreparedStatementForHistoryTable : Start");
            string historyTable = sdkRecord.ParentObject.Metadata.FullyQualifiedName + "_HISTORY";

            /* host retuns lordevelBlobId_<field_name> as empty value for binary fields. Value of sdkRecord created form
             objectSyncRecord also contains lordevelBlobId_<field_name> as empty value for binary fields. 
             As it doesn't exsits in history table, remove it from inputMap before insertion.
         */
            foreach (string binaryAttribute in sdkRecord.ParentObject.Metadata.BinaryAttributes.Keys)
            {
                sdkRecord.Data.Remove("lordevelBlobId_" + binaryAttribute);
            }

            return GetInsertPreparedStatement(sdkRecord, historyTable);
        }

        protected PreparedStatement GetInsertPreparedStatement(KSSDKObjectRecord sdkRecord, string tableName)
        {
            try
            {
                KSSyncLogger.Instance.LogTrace("getInsertPreparedStatement : Start");
                KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;

                var preparedStatementAtcStatementBuilder = PreparedStatementBuilderFactory
                    .GetPreparedStatementForTableName(tableName, PreparedStatementBuilderType.Create);
                List<OrderedDictionary> convertedList =
                    KSCommonUtils.ConvertToOrderedKeyValuePairs(sdkRecord.Data, objectMetadata);

                return preparedStatementAtcStatementBuilder.AddInsertValuesMap(convertedList).Build();
            }
            catch (DatabaseException e)
            {
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// This method gets common metaInfo, which is to be populated for any record that goes to history and original
        /// tables. Info like, replaySequenceNumber, uploadSyncVersionNumber
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <returns></returns>
        protected Dictionary<string, object> GetCommonMetaInfo(KSSDKObjectRecord sdkRecord)
        {
            KSSyncLogger.Instance.LogTrace("Getting common metainfo");
            Dictionary<string, object> commonMetaInfoMap = new Dictionary<string, object>();

            commonMetaInfoMap.Add("konysyncchangetype", sdkRecord.Action);

            KSSDKObject parentObject = sdkRecord.ParentObject;
            KSSyncMetaInfo metaInfo =
                KSSDKObjectService.GetInstanceByName(((ICommonCapabilities)parentObject).ObjectServiceName).MetaInfo;

            int replaySequenceNumber = metaInfo.GetReplaySequenceNumber();
            commonMetaInfoMap.Add("replaysequencenumber", replaySequenceNumber);

            int uploadSyncVersionNumber = metaInfo.GetUploadSyncVersionNumber();
            commonMetaInfoMap.Add("uploadsessionno", uploadSyncVersionNumber);

            return commonMetaInfoMap;
        }

        /// <summary>
        /// This method localizes  the foreign key values from the relationship between source and target objects
        /// </summary>
        /// <param name="relationship"></param>
        /// <param name="sdkRecord"></param>
        /// <returns></returns>
        protected Dictionary<string, object> GetForeignKeyValueDictionaryFromRelation(KSRelationship relationship,
            KSSDKObjectRecord sdkRecord)
        {
            // Sometimes there be multiple foreign keys
            HashSet<KSObjectAttribute> sourceObjectAttributes = null;
            HashSet<KSObjectAttribute> targetObjectAttributes = null;

            if (relationship.Type == KSRelationshipType.OneToMany)
            {
                sourceObjectAttributes = relationship.TargetAttributes;
                targetObjectAttributes = relationship.SourceAttributes;
            }
            else if (relationship.Type == KSRelationshipType.ManyToOne)
            {
                sourceObjectAttributes = relationship.SourceAttributes;
                targetObjectAttributes = relationship.TargetAttributes;
            }

            Dictionary<string, object> foreignKeyValueDictionary = new Dictionary<string, object>();
            if (targetObjectAttributes != null && sourceObjectAttributes != null)
            {
                List<KSObjectAttribute> targetObjectAttributesList =
                    new List<KSObjectAttribute>(targetObjectAttributes);
                List<KSObjectAttribute> sourceObjectAttributesList =
                    new List<KSObjectAttribute>(sourceObjectAttributes);

                for (int i = 0; i < targetObjectAttributesList.Count; i++)
                {
                    KSObjectAttribute targetObjectAttribute = targetObjectAttributesList[i];
                    if (sdkRecord.Data.ContainsKey(targetObjectAttribute.Name))
                    {
                        object value = sdkRecord[targetObjectAttribute.Name];
                        KSObjectAttribute corresponsingSourceObjectAttribute =
                            sourceObjectAttributesList[i];
                        foreignKeyValueDictionary.Add(corresponsingSourceObjectAttribute.Name, value);
                    }
                }
            }
            return foreignKeyValueDictionary;
        }

        /// <summary>
        /// This method gets last generated ID for a given object service
        /// </summary>
        /// <param name="objectServiceName"></param>
        /// <returns></returns>
        protected int GetLastGeneratedIDForObjectService(string objectServiceName)
        {
            KSSyncLogger.Instance.LogTrace("GetLastGeneratedIDForObjectService " + objectServiceName);
            try
            {
                KSSDKObjectService objectService =
                    KSSDKObjectService.GetInstanceByName(objectServiceName);
                return objectService.MetaInfo.GetLastGeneratedId();
            }
            catch (KSOfflineObjectsException oof)
            {
                KSSyncLogger.Instance.LogError("Error in fetching lastGeneratedID. Error : " + oof.Message);
                throw oof;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Error in fetching lastGeneratedID. Error : " +
                                               e.Message);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError",
                    $"An error occurred in the ORM operation: {e.Message}", e);
            }
        }

        /// <summary>
        /// This method returns new sdk record object after adding primary key info from the input options to the
        /// data part of the given SDKRecord, if primary key info available in options
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        protected KSSDKObjectRecord AddPrimaryKeysToSDKRecord(KSSDKObjectRecord sdkRecord,
            Dictionary<string, object> options)
        {
            Dictionary<string, object> recordDataDictionary = new Dictionary<string, object>();
            DictionaryUtility.MergeDictionary(recordDataDictionary, sdkRecord.Data);
            object valueToBeAdded;
            if (DictionaryUtility.TryGetValue(options, "primaryKeys", out valueToBeAdded))
            {
                DictionaryUtility.MergeDictionary(recordDataDictionary,
                    valueToBeAdded as Dictionary<string, object>);
            }
            else
            {
                KSSyncLogger.Instance.LogInfo("Options doesn't contain key primaryKeys");
            }

            return new KSSDKObjectRecord(recordDataDictionary, sdkRecord.ParentObject);
        }

        /// <summary>
        /// This method returns key and values of the related record that needs to read from database
        /// </summary>
        /// <param name="record"></param>
        /// <param name="targetObjectAttributes"></param>
        /// <param name="sourceObjectAttributes"></param>
        /// <returns></returns>
        protected Dictionary<string, object> getKeyValueMap(KSSDKObjectRecord record,
            HashSet<KSObjectAttribute> targetObjectAttributes, HashSet<KSObjectAttribute> sourceObjectAttributes)
        {
            Dictionary<string, object> keyValueMap = new Dictionary<string, object>();

            //source and target attributes of relationships are given in the order. For the first source attribute,
            //the matching target attribute is at the 0 index position,for the second source attribute the matching attribute is at the 1st index position
            //same rule applies for all of the other target attrributes matching with the source attrbutes.
            KSObjectAttribute[] sourceAttributes =
                new List<KSObjectAttribute>(sourceObjectAttributes).ToArray();
            KSObjectAttribute[] targetAttributes =
                new List<KSObjectAttribute>(targetObjectAttributes).ToArray();

            for (int i = 0; i < sourceAttributes.Length; i++)
            {
                KSObjectAttribute sourceObjectAttribute = sourceAttributes[i];

                if (record.Data.ContainsKey(sourceObjectAttribute.Name))
                {
                    object value = record[sourceObjectAttribute.Name];
                    KSObjectAttribute corresponsingTargetObjectAttribute = targetAttributes[i];
                    keyValueMap.Add(corresponsingTargetObjectAttribute.Name, value);
                }
            }

            return keyValueMap;
        }

        /// <summary>
        /// This method returns related records for the given record. For e.g. if a Customer record is sent for
        /// object service Customer, lets say related records from Order object service is to be fetched 
        /// </summary>
        /// <param name="record"></param>
        /// <param name="targetObjectMetadata"></param>
        /// <param name="targetObjectAttributes"></param>
        /// <param name="sourceObjectAttributes"></param>
        /// <returns></returns>
        protected List<Dictionary<string, object>> GetRelatedRecordsForGivenRecord(KSSDKObjectRecord record,
            KSObjectMetadata targetObjectMetadata, HashSet<KSObjectAttribute> targetObjectAttributes,
            HashSet<KSObjectAttribute> sourceObjectAttributes)
        {
            KSSyncLogger.Instance.LogTrace("getRelatedRecordsForGivenRecord : Start");
            try
            {
                Dictionary<string, object> keyValueMap = getKeyValueMap(record, targetObjectAttributes,
                    sourceObjectAttributes);
                return KSSyncDatabaseHelper.GetRecordsInTableByWhereCondition(KSTableType.Main, keyValueMap,
                    targetObjectMetadata);
            }
            catch (KSOfflineObjectsException dle)
            {
                KSSyncLogger.Instance.LogError("getRelatedRecordsForGivenRecord" + dle.Message);
                throw dle;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("getRelatedRecordsForGivenRecord" + e.Message);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError",
                    $"An error occurred in the ORM operation: {e.Message}", e);
            }
        }

        /// <summary>
        /// The method returns the boolean value indictating if the foreign keys are updated or not in given sdk record
        /// </summary>
        /// <param name="record"></param>
        /// <param name="sourceObjectAttributes"></param>
        /// <returns></returns>
        protected bool AreForeignKeyValuesUpdated(KSSDKObjectRecord record,
            HashSet<KSObjectAttribute> sourceObjectAttributes)
        {
            KSObjectMetadata parentObjectMetadata = record.ParentObject.Metadata;
            Dictionary<string, object> keyValueMap = new Dictionary<string, object>();

            foreach (KSObjectAttribute targetObjectAttribute in sourceObjectAttributes)
            {
                if (record.Data.ContainsKey(targetObjectAttribute.Name))
                {
                    object value = record[targetObjectAttribute.Name];
                    keyValueMap.Add(targetObjectAttribute.Name, value);
                }
            }

            if (keyValueMap.Count == 0)
            {
                return false;
            }

            Dictionary<string, object> primaryKeyValueMap =
                record.GetPrimaryKeyValueDictionaryOfRecord(parentObjectMetadata.PrimaryKey
                    .KeyNames);
            DictionaryUtility.MergeDictionary(keyValueMap, primaryKeyValueMap);
            List<Dictionary<string, object>> dependentRows =
                KSSyncDatabaseHelper.GetRecordsInTableByWhereCondition(KSTableType.Main, keyValueMap,parentObjectMetadata);
            return dependentRows == null || !(dependentRows.Count > 0);
        }

        /// <summary>
        /// This method returns boolean value indicating if all the foreign keys are sent for update if the original
        /// record already exists
        /// </summary>
        /// <param name="record"></param>
        /// <param name="sourceObjectAttributes"></param>
        /// <returns></returns>
        private bool AreAllForeignKeyValuesSentForUpdate(KSSDKObjectRecord record,
            HashSet<KSObjectAttribute> sourceObjectAttributes)
        {
            foreach (KSObjectAttribute targetObjectAttribute in sourceObjectAttributes)
            {
                if (!record.Data.ContainsKey(targetObjectAttribute.Name))
                {
                    // If all the foreign keys are not present in the record, we need to read all the foreign keys from main table
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This method returns a new record after adding foreign key info from the given record to data part of the
        /// given sdk record.
        /// </summary>
        /// <param name="sdkRecord"></param>
        /// <param name="existingRecord"></param>
        /// <returns></returns>
        private KSSDKObjectRecord AddForeignKeysToSDKRecord(KSSDKObjectRecord sdkRecord,
            KSSDKObjectRecord existingRecord)
        {
            Dictionary<string, object> recordDataDictionary = new Dictionary<string, object>();
            DictionaryUtility.MergeDictionary(recordDataDictionary, existingRecord.Data);
            DictionaryUtility.MergeDictionary(recordDataDictionary, sdkRecord.Data);
            return new KSSDKObjectRecord(recordDataDictionary, sdkRecord.ParentObject);
        }

        /// <summary>
        /// This method returns a boolean value indicating if SDK object record has to be deferred from upload after
        /// CUD or not. Setting markForUpload flag to false in the options indicates the underlying record
        /// has to be deferred from sync
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        public bool IsSDKRecordToBeDeferredFromUpload(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("isSDKRecordToBeDeferredForUpload with options " +
                                           KSCommonUtils.GetKeyNamesFromKeyValueDictionary(options));
            bool isRecordToBeMarkedForUpload = false;
            object flag;
            if (DictionaryUtility.IsNonEmptyDictionary(options) &&
                DictionaryUtility.TryGetValue(options, "markForUpload", out flag) &&
                flag is bool)
            {
                //Records are deferred only when markForUpload flag in options map contains false.
                isRecordToBeMarkedForUpload = !bool.Parse(flag.ToString());
            }

            KSSyncLogger.Instance.LogTrace("isSDKRecordToBeDeferredForUpload " +
                                           isRecordToBeMarkedForUpload.ToString());
            return isRecordToBeMarkedForUpload;
        }

        /// <summary>
        /// The method check if there is any history table entires in deffered state for any operations done
        /// on the given sdkobject record via input options,
        /// if there are deffered records present throw the exception ,if no entries are present means the sync is
        /// performed for deffered record process finished don't throw the exception process normal upload operation
        /// for given operation on sdkobjectrecord
        /// </summary>
        /// <param name="sdkRecord"></param>
        public bool CheckIfRecordIsAlreadyDeferredFromUpload(KSSDKObjectRecord sdkRecord)
        {
            string checkAndThrowExceptionQuery = null;
            KSObjectMetadata metadata = sdkRecord.ParentObject.Metadata;
            string filterExpression = KSQueryGenerator.BuildWhereConditionForColumnsWithDataAndJoinType(
                    sdkRecord.GetPrimaryKeyValueDictionaryOfRecord(metadata.PrimaryKey.KeyNames),
                    "AND");
           
            if (filterExpression.Length > 0)
            {
                checkAndThrowExceptionQuery = "SELECT 1 FROM ["
                                              + KSCommonUtils.GetSQLTableName(metadata.FullyQualifiedName,
                                              KSTableType.History)
                                              + "] where konysyncchangetype IN ('"
                                              + KSMarkForUploadUtils.GetDefferedActionCodesAsString()
                                              + "')  AND " + filterExpression + " LIMIT " + 1;
            }

            if (checkAndThrowExceptionQuery != null)
            {
                List<Dictionary<string, object>> dependentRecords =
                    KSSyncDatabaseHelper.ExecuteSelectQuery(checkAndThrowExceptionQuery);
                if (dependentRecords?.Count > 0)
                {
                    if (dependentRecords[0] != null)
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidRecordOperation, "OfflineObjectsError",
                            "Non deferred operation is not allowed on this record as previous changes are in deferred and sync pending state");
                }
            }
            return false;
        }
        /// <summary>
        /// This method updates the given sdk record action code to appropriate deffered action codes
        /// this way it can be identified in the future
        /// upload sync process and skipped at that time
        /// </summary>
        /// <param name="sdkObjectRecord"></param>
        public void MarkSDKRecordAsDeferredFromUpload(KSSDKObjectRecord sdkObjectRecord)
        {
            KSSyncLogger.Instance.LogTrace(
                "markSDKRecordAsDeferredForUpload for sdk record " + sdkObjectRecord);

            switch (sdkObjectRecord.Action)
            {
                case KSSDKObjectRecordAction.create:
                    KSSyncLogger.Instance.LogDebug(
                        "changing the sdk record create action to deferred action");
                    sdkObjectRecord.Action =
                        KSSDKObjectRecordAction.deferredcreate;
                    break;
                case KSSDKObjectRecordAction.update:
                    KSSyncLogger.Instance.LogDebug(
                        "changing the sdk record update action to deferred update");
                    sdkObjectRecord.Action =
                        KSSDKObjectRecordAction.deferredupdate;
                    break;
                case KSSDKObjectRecordAction.delete:
                    KSSyncLogger.Instance.LogDebug(
                        "changing the sdk record delete action to deferred delete");
                    sdkObjectRecord.Action =
                        KSSDKObjectRecordAction.deferreddelete;
                    break;
                default:
                    KSSyncLogger.Instance.LogDebug(
                        "sdk record action not supported for deffering");
                    break;
            }
        }

        /// <summary>
        /// This method returns list of column names from metadata
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        protected List<string> GetColumnNamesFromMetadata(KSObjectMetadata metadata)
        {
            KSSyncLogger.Instance.LogTrace("getProjectionColumnsFromMetadata : Start.");
            List<string> columns = new List<string>();

            foreach (string attributeName in metadata.Attributes.Keys)
            {
                columns.Add(attributeName);
            }

            return columns;
        }

        /// <summary>
        /// Options validation for all CRUD methods
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        internal virtual bool AreOptionsValid(Dictionary<string, object> options)
        {
            if (IsWhereConditionValid(options))
            {
                KSSyncLogger.Instance.LogInfo("WhereCondition validation is successful");
            }

            object primaryKeys;
            DictionaryUtility.TryGetValue(options, "primaryKeys", out primaryKeys);
            if (primaryKeys == null)
            {
                KSSyncLogger.Instance.LogWarning("Primary keys supplied through options are null.");
            }
            else
            {
                if ((primaryKeys as Dictionary<string, object>).Count == 0)
                {
                    KSSyncLogger.Instance.LogError("Primary keys supplied through options are empty.");
                    throw
                        new KSOfflineObjectsException(KSSyncErrorCodes.CRUDNullOrEmptyPrimaryKeyValue, "OfflineObjectsError",
                        "Primary key values cannot be null or empty");
                }
                // No need to do primary key validation if primary key doesn't exist. Old SDK behavior says there should be
                // at least one primary key.
                if (KSOptionsHelper.ArePrimaryKeysValid(options))
                {
                    KSSyncLogger.Instance.LogInfo("PrimaryKeys validation is successful");
                }
            }

            return true;
        }

        internal Dictionary<string, object> GetPrimaryKeyValuesFromDBRecord(KSObjectMetadata objectMetadata,
            Dictionary<string, object> recordInMainTable)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            List<string> primaryKeyColumns = objectMetadata.PrimaryKey.KeyNames;
            Dictionary<string, object> primaryKeyDataDictionary = new Dictionary<string, object>();
            foreach (string columnName in primaryKeyColumns)
            {
                primaryKeyDataDictionary.Add(columnName, recordInMainTable[columnName]);
            }

            return primaryKeyDataDictionary;
        }

        /// <summary>
        /// This method returns a list with list of map, each map reprsenting master table row for a given criteria
        /// based on input options
        /// </summary>
        /// <param name="sdkObjectRecord"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        /// <exception cref="KSOfflineObjectsException"></exception>
        internal List<Dictionary<string, object>> GetExistingRecordsFromMainTable(KSSDKObjectRecord sdkObjectRecord,
            Dictionary<string, object> options)
        {
            KSObjectMetadata metadata = sdkObjectRecord.ParentObject.Metadata;
            List<Dictionary<string, object>> existingRecords =
                GetRecordsByCriteria(options, metadata, metadata.FullyQualifiedName);

            if (existingRecords == null || existingRecords.Count == 0)
            {
                string logMessage = "There is no record in the database with the given criteria. So the record cannot be updated";
                KSSyncLogger.Instance.LogError(logMessage);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDRecordNotInMainTable, "OfflineObjectsError",
                    "No record found in the database for given columns values or where condition: So the record cannot be updated");
            }

            return existingRecords;
        }

        private string GetRelationshipTargetObjectAttributesKeyValuesAsString(KSSDKObjectRecord sdkObjectRecord,
            HashSet<KSObjectAttribute> targetObjectAttributes, HashSet<KSObjectAttribute> sourceObjectAttributes)
        {
            StringBuilder keyValueMapStringBuilder = new StringBuilder();
            int index = 0;
            //The source and target attributes are to be matched in the order of insertions in relationship
            //the first attribute in source is to be matched with first attribute target attribute
            //and this has to be done for the all the source and target attributes in the given order
            Dictionary<string, object> keyValueMap = getKeyValueMap(sdkObjectRecord, targetObjectAttributes,
                sourceObjectAttributes);
            foreach (KSObjectAttribute objectAttribute in targetObjectAttributes)
            {
                {
                    keyValueMapStringBuilder.Append(objectAttribute.Name).Append(" = ")
                        .Append(keyValueMap[objectAttribute.Name]);
                    if (index < targetObjectAttributes.Count - 1)
                    {
                        keyValueMapStringBuilder.Append(", ");
                    }
                }

                index++;
            }

            return keyValueMapStringBuilder.ToString();
        }
    }
}
