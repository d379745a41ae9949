/*
 * Validates and applies an update to records of an offline object, then records the change in the
 * tables that track it. Perform checks the options and sets the query criteria. Unless validation
 * is skipped, it loads the matching main-table rows, rejects primary-key changes, checks
 * referential integrity and deferred state, and can mark the record as deferred.
 * PerformDBOperation then loads the rows again by the same criteria and runs one list of prepared
 * statements as a transaction. That list holds one main-table UPDATE, followed by an
 * original-table statement and, when change tracking is on, a history-table statement for each
 * matched row. The per-row loops overwrite the PrimaryKeys entry of a separate options dictionary,
 * so the main-table statement must be built before them.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

using SDKCommons.CommonUtility;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;

using OfflineObjects.Constants;
using OfflineObjects.Database.QueryBuilder;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.MetadataParser;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;
using System;

namespace OfflineObjects.ORMManager
{
    // KSUpdateORMManager Singleton Class to get update preparedstatement for given SDKObject
    class KSUpdateORMManager : KSBaseORMManager
    {
        private string TAG = typeof(KSUpdateORMManager).Name;
        /// <summary>
        /// Lazy builds the single instance on the first read of Instance; its default mode runs the
        /// factory only once, even when threads race.
        /// </summary>
        private static readonly Lazy<KSUpdateORMManager> lazy
            = new Lazy<KSUpdateORMManager>(() =>
            {
                return new KSUpdateORMManager();
            });

        public static KSUpdateORMManager Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        /// <summary>
        /// The private constructor leaves Instance as the only way to get an object.
        /// </summary>
        private KSUpdateORMManager()
        {

        }

        /// <summary>
        /// Returns the number of main-table rows matched by the criteria, as a boxed int from
        /// PerformDBOperation. Each validator's boolean only decides whether a success line is
        /// logged, and execution goes on whatever it returns.
        /// </summary>
        public override Object Perform(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("perform: Start.");
            if (AreChangeTrackingOptionsValid(options))
            {
                KSSyncLogger.Instance.LogInfo("areOptionsValid: Change Tracking options validation is successful");
            }
            // This must run before PerformDBOperation, because GetUpdatePreparedStatement picks
            // its WHERE form from the criteria stored in options under
            // KSCRUDConstants.OptionCriteria.
            SetCriteriaInOptions(options);

            // When validation is skipped, no existing-row, primary-key, integrity or deferral
            // checks run, and the update goes straight to the database step.
            if (!KSOptionsHelper.SkipValidation(options))
            {
                bool updateByPK = false;
                // updateByPK starts as false, so the caller's primary keys are validated only when
                // the options ask for update-by-PK. Otherwise the general option validation runs.
                DictionaryUtility.TryGetValue(options, "isUpdateByPK", out updateByPK);
                bool recordToBeDeferred = IsSDKRecordToBeDeferredFromUpload(options);

                if (updateByPK)
                {
                    if (KSOptionsHelper.ArePrimaryKeysSentInOptionsValid(options))
                    {
                        KSSyncLogger.Instance.LogInfo("Options validation for updateBYPK is successful");
                    }
                }
                else
                {
                    if (AreOptionsValid(options))
                    {
                        KSSyncLogger.Instance.LogInfo("Options validation for update is successful");
                    }
                }

                // These rows are fetched once here and feed both the primary-key check and the
                // per-row integrity checks below.
                List<Dictionary<string, Object>> recordsFromMainTable = GetExistingRecordsFromMainTable(sdkRecord, options); //Records existing in main table

                CheckAndRejectUpdateToPrimaryKeys(sdkRecord, recordsFromMainTable);

                // IsSDKRecordValid writes each row's keys into the options it gets, so it is
                // handed this separate dictionary. That keeps those writes out of the options
                // later passed to PerformDBOperation.
                Dictionary<string, Object> OptionsCopy = new Dictionary<string, Object>();
                DictionaryUtility.MergeDictionary(OptionsCopy, options);

                if (IsSDKRecordValid(sdkRecord, OptionsCopy, recordsFromMainTable, recordToBeDeferred, updateByPK))
                {
                    KSSyncLogger.Instance.LogInfo("Record validation is successful");
                }

                // The record is marked only after every check above has run, and only on the
                // validating path, so a record with validation skipped is never marked here.
                if (recordToBeDeferred)
                {
                    // After all validations and meta data checkings are done, now mark it as defered
                    MarkSDKRecordAsDeferredFromUpload(sdkRecord);
                }
            }

            return PerformDBOperation(sdkRecord, options);
        }

        /// <summary>
        /// Either returns true or throws; it has no false path. An empty or null data dictionary
        /// fails at once. Otherwise each existing row is checked against the new values for parent
        /// and child relationships and for deferred history.
        /// </summary>
        private bool IsSDKRecordValid(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options, List<Dictionary<string, object>> recordsFromMainTable, bool isRecordToBeDeferred, bool isUpdateByPK)
        {
            KSSyncLogger.Instance.LogTrace("isSDKRecordValid: Start.");
            Dictionary<string, Object> record = sdkRecord.Data;
            KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;

            // A null or empty Data dictionary stops the update with CRUDNullSdkRecord before any
            // per-row work.
            if (record == null || record.Count <= 0)
            {
                string errorMessage = "SDK object record is null or empty";
                KSSyncLogger.Instance.LogError("isSDKRecordValid" + errorMessage);
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.CRUDNullSdkRecord,
                    KSSyncErrorDomains.OfflineObjects,
                    "Cannot perform ORM operations on null or empty record");
            }

            if (IsRecordDataValid(sdkRecord))
            {
                KSSyncLogger.Instance.LogInfo("isSDKRecordValid: Record's Data validation is successful");
            }

            // Referential integrity checks for each record fetched from main table
            // corresponding to the where criteria passed in options
            foreach (Dictionary<string, object> existingRecord in recordsFromMainTable)
            {
                // When the update is not by PK, each stored row's key values replace PrimaryKeys
                // in options, so AddPrimaryKeysToSDKRecord builds a record carrying that row's
                // keys. With update-by-PK, the caller's keys already in options are used for every
                // row.
                if (!isUpdateByPK)
                {
                    Dictionary<string, object> PK = GetPrimaryKeyValuesFromDBRecord(objectMetadata, existingRecord);
                    DictionaryUtility.AddOrUpdateDictionary(options, KSPublicConstants.PrimaryKeys, PK);
                }
                
                KSSDKObjectRecord sdkrecord = AddPrimaryKeysToSDKRecord(sdkRecord, options);
                // The stored row is wrapped in a record of the same parent object so it can be
                // compared with the requested values.
                KSSDKObjectRecord sdkExistingRecord = new KSSDKObjectRecord(existingRecord, sdkRecord.ParentObject);

                // Parent and child checks are skipped when the metadata lists no relationships of
                // that kind.
                if ((objectMetadata.ParentRelationships != null) && (objectMetadata.ParentRelationships.Count > 0))
                {
                    if (IsReferentialIntegrityValid(sdkrecord, sdkExistingRecord))
                    {
                        KSSyncLogger.Instance.LogInfo("ForeignKey Constraints are satisfied");
                    }
                }

                if ((objectMetadata.ChildRelationships != null) && (objectMetadata.ChildRelationships.Count > 0))
                {
                    if (!DoExistingParentRecordHaveAssociatedChildRecords(sdkrecord, sdkExistingRecord))
                    {
                        KSSyncLogger.Instance.LogInfo("The given record don't have associated Child records.");
                    }
                }

                // Short-circuit: the deferred-history check on this row runs only when the current
                // update is not itself being deferred.
                if (!isRecordToBeDeferred && !CheckIfRecordIsAlreadyDeferredFromUpload(sdkrecord))
                {
                    KSSyncLogger.Instance.LogInfo("Record doesnt have any previous deferred action history. Hence valid");
                }
            }

            return true;
        }

        /// <summary>
        /// Throws CRUDReferentialIntegrityViolation when the update changes relationship columns
        /// while the stored row still has related records in another object. Otherwise it returns
        /// false, which its caller treats as the allowed case.
        /// </summary>
        private bool DoExistingParentRecordHaveAssociatedChildRecords(KSSDKObjectRecord newRecord, KSSDKObjectRecord existingRecord)
        {
            KSSyncLogger.Instance.LogTrace("doExistingParentRecordHaveAssociatedChildRecords: Start.");
            KSObjectMetadata objectMetadata = newRecord.ParentObject.Metadata;

            KSSyncLogger.Instance.LogDebug("doExistingParentRecordHaveAssociatedChildRecords: Validating SDK object record " + newRecord.Data);

            var childRelationships = objectMetadata.ChildRelationships;

            KSSyncLogger.Instance.LogInfo("doExistingParentRecordHaveAssociatedChildRecords: child relationships count " + childRelationships.Count);

            HashSet<KSObjectAttribute> sourceAttributes = null;
            HashSet<KSObjectAttribute> targetAttributes = null;
            KSObjectMetadata otherMetadata = null;

            foreach (var childRelation in childRelationships)
            {
                // Figure out source and target, based on the relationship
                if (childRelation.Type == KSRelationshipType.OneToMany)
                {
                    otherMetadata = childRelation.TargetObject;
                    sourceAttributes = childRelation.TargetAttributes;
                    targetAttributes = childRelation.SourceAttributes;
                }
                else if (childRelation.Type == KSRelationshipType.ManyToOne)
                {
                    otherMetadata = childRelation.SourceObject;
                    sourceAttributes = childRelation.SourceAttributes;
                    targetAttributes = childRelation.TargetAttributes;
                }

                // Check if the foreign key columns are updated in the child record.
                // Foreign key columns in child are primary keys in its parent and so we don't need to validate for Null values
                if (AreForeignKeyValuesUpdated(newRecord, targetAttributes))
                {
                    // No related rows means nothing depends on the old values, so the change is
                    // allowed and only logged.
                    if (GetRelatedRecordsForGivenRecord(existingRecord, otherMetadata, sourceAttributes, targetAttributes).Count == 0)
                    {
                        KSSyncLogger.Instance.LogDebug("doExistingParentRecordHaveAssociatedChildRecords: The given record have no associated child records for child : " + (otherMetadata != null ? otherMetadata.FullyQualifiedName : String.Empty));
                    }
                    else
                    {
                        //ERROR : This record has associated child records, updating foreign key column is not allowed
                        String errorMessage = "This record has associated child records, updating foreign key column is not allowed. " +
                            "Related child object:" + (otherMetadata != null ? otherMetadata.FullyQualifiedName : "");
                        KSSyncLogger.Instance.LogError("doExistingParentRecordHaveAssociatedChildRecords" + errorMessage);
                        throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDReferentialIntegrityViolation,
                            KSSyncErrorDomains.OfflineObjects,
                            string.Format("{0}: {1}", "Foreign key constraint violation error", errorMessage));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// With more than one matched row, any primary-key column present in the new data is
        /// rejected, even if its value is unchanged. With one row, only a value that differs from
        /// the stored one is rejected. For example, stored id=5 and new id=5 passes, while new id=6
        /// throws CRUDPrimaryKeysUpdateNotAllowed.
        /// </summary>
        private void CheckAndRejectUpdateToPrimaryKeys(KSSDKObjectRecord sdkRecord, List<Dictionary<string, Object>> recordsFromMainTable)
        {
            int NoOfRecordsInTable = recordsFromMainTable.Count;
            Dictionary<string, Object> objectRecord = sdkRecord.Data;
            KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;

            if (NoOfRecordsInTable > 1)
            {
                // check if any primary key is present in update record
                // A given update statement cannot update values on primary key column, if it is updates multiple records (i.e. not just 1 row)
                foreach (string pk in objectMetadata.PrimaryKey.KeyNames)
                {
                    if (objectRecord.ContainsKey(pk))
                    {
                        // ERROR : ORM updates primary key with multiple records being affected
                        string errorMessage = "Primary Key " + pk + "=" + objectRecord[pk] + " is sent for update. Updating primary keys is not allowed";
                        KSSyncLogger.Instance.LogError(errorMessage);
                        throw new KSOfflineObjectsException(
                            KSSyncErrorCodes.CRUDPrimaryKeysUpdateNotAllowed,
                            KSSyncErrorDomains.OfflineObjects,
                            string.Format("{0}: {1}", "Updating values for primary key(s) of a record is not allowed", errorMessage));
                    }
                }
            }
            else
            {
                // Fetch PK value from existing record
                Dictionary<string, Object> existingPK = GetPrimaryKeyValuesFromDBRecord(objectMetadata, recordsFromMainTable[0]);

                // Get PK columns common to both: existing record & request record
                foreach (KeyValuePair<string, Object> pkPair in existingPK)
                {
                    // If PK value is the same, then not updating it
                    if (DictionaryUtility.TryGetValue(objectRecord, pkPair.Key, out Object newPKValue))
                    {
                        // object.Equals on boxed values also compares types, so a boxed int 5 does
                        // not equal a boxed long 5, and that pair is treated as a change.
                        if (!newPKValue.Equals(pkPair.Value))
                        {
                            // ERROR : ORM updates primary key with mismatching valued
                            String errorMessage = "Primary Key " + existingPK + " is sent for update. Updating primary keys is not allowed";
                            KSSyncLogger.Instance.LogError(errorMessage);
                            throw new KSOfflineObjectsException(
                                KSSyncErrorCodes.CRUDPrimaryKeysUpdateNotAllowed,
                                KSSyncErrorDomains.OfflineObjects,
                                string.Format("{0}: {1}", "Updating values for primary key(s) of a record is not allowed", errorMessage));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The rows are queried again by the criteria. The count is taken from this query, before
        /// the update runs. When no row matches, CRUDRecordNotInMainTable is thrown and no
        /// statement is executed.
        /// </summary>
        protected override Object PerformDBOperation(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("performDBOperation: Start.");
            KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;
            string tableName = objectMetadata.FullyQualifiedName;
            Object recordCount = null;
            List<Dictionary<string, Object>> records = GetRecordsByCriteria(options, objectMetadata, tableName);

            if (records != null && records.Count > 0)
            {
                // Every built statement is handed over in one list to run as a single transaction,
                // in the order BuildPreparedStatements created them.
                KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(
                    BuildPreparedStatements(sdkRecord, options, records));

                recordCount = records.Count;
            }
            else
            {
                KSSyncLogger.Instance.LogError("performDBOperation: Error in fetching record from main table!");
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.CRUDRecordNotInMainTable, KSSyncErrorDomains.OfflineObjects, 
                    "No record found in the database for given columns values or where condition");
            }

            return recordCount;
        }

        /// <summary>
        /// The main-table UPDATE is added first and built from the options copy before the per-row
        /// loop overwrites PrimaryKeys in that same copy. Built after the loop, it would target
        /// only the last row's keys.
        /// </summary>
        private List<PreparedStatement> BuildPreparedStatements(KSSDKObjectRecord sdkrecord, Dictionary<string, Object> options, List<Dictionary<string, Object>> recordsInMainTable)
        {
            KSSyncLogger.Instance.LogTrace("buildPreparedStatements: Start.");
            List<PreparedStatement> preparedStatements = new List<PreparedStatement>();

            Dictionary<string, Object> OptionsCopy = new Dictionary<string, Object>();
            DictionaryUtility.MergeDictionary(OptionsCopy, options);

            PreparedStatement pstmtForUpdateInMaintable = BuildPreparedStatementForMainTable(sdkrecord, OptionsCopy);
            preparedStatements.Add(pstmtForUpdateInMaintable);

            BuildPreparedStatementsForOriginalAndHistory(sdkrecord, OptionsCopy, recordsInMainTable, preparedStatements);
            return preparedStatements;
        }

        private PreparedStatement BuildPreparedStatementForMainTable(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("buildPreparedStatementForMainTable: Start.");
            return GetUpdatePreparedStatement(sdkRecord, options, sdkRecord.ParentObject.Metadata.FullyQualifiedName);
        }

        /// <summary>
        /// The SET columns come from the record data, ordered by metadata. The WHERE part follows
        /// the stored criteria. A DatabaseException from the builder is rethrown as
        /// KSOfflineObjectsException with its code, domain, message and inner exception kept.
        /// </summary>
        private PreparedStatement GetUpdatePreparedStatement(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options, string tableName)
        {
            try
            {
                KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;
                PreparedStatementBuilderType statementType = PreparedStatementBuilderType.Update;
                BasePreparedStatementBuilder builder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(tableName, statementType);
                List<OrderedDictionary> columnsData = KSCommonUtils.ConvertToOrderedKeyValuePairs(sdkRecord.Data, objectMetadata);
                List<OrderedDictionary> whereColumns = null;
                PreparedStatement pstmt = null;

                KSCRUDCriteria criteria = KSCRUDCriteria.None;
                // criteria starts as None, the case that adds no WHERE condition.
                DictionaryUtility.TryGetValue(options, KSCRUDConstants.OptionCriteria, out criteria);

                switch (criteria)
                {
                    case KSCRUDCriteria.PrimaryKeys:
                        // The map under PrimaryKeys becomes the WHERE columns; the `as` cast
                        // yields null if the stored value is not a Dictionary<string, Object>.
                        whereColumns = KSCommonUtils.ConvertToOrderedKeyValuePairs(DictionaryUtility.GetValueForKey(options, KSPublicConstants.PrimaryKeys) as Dictionary<string, Object>, objectMetadata);
                        pstmt = builder.AddUpdateColumnsMap(columnsData)
                                .AddWhereConditionMap(whereColumns)
                                .Build();
                        break;

                    case KSCRUDCriteria.WhereConditionAsAMap:
                        // A column-to-value map supplied by the caller becomes the WHERE columns
                        // in the same way as primary keys.
                        whereColumns = KSCommonUtils.ConvertToOrderedKeyValuePairs(DictionaryUtility.GetValueForKey(options, KSPublicConstants.CrudOptionWhereCondition) as Dictionary<string, Object>, objectMetadata);
                        pstmt = builder.AddUpdateColumnsMap(columnsData)
                                .AddWhereConditionMap(whereColumns)
                                .Build();
                        break;

                    case KSCRUDCriteria.WhereConditionAsAString:
                        object value = DictionaryUtility.GetValueForKey(options, KSPublicConstants.CrudOptionWhereConditionAsAString);
                        // A raw WHERE string is passed through as text; a missing value becomes
                        // null rather than the string "null".
                        string whereConditionAsAString = value == null ? null : value.ToString();
                        pstmt = builder.AddUpdateColumnsMap(columnsData)
                                .AddWhereConditionAsString(whereConditionAsAString)
                                .Build();
                        break;

                    case KSCRUDCriteria.None:
                        // No WHERE condition is added to the builder in this case.
                        pstmt = builder.AddUpdateColumnsMap(columnsData)
                                .Build();
                        break;
                }
                return pstmt;
            }
            catch (DatabaseException e)
            {
                KSSyncLogger.Instance.LogError("Error in building update prepared statement " + e.Message);
                throw new KSOfflineObjectsException(e.ErrorCode, e.Domain, e.Message, e);
            }
        }

        /// <summary>
        /// Removes blob reference columns from the data. When TrackIntermediateUpdates is
        /// explicitly false, it stamps a dont-track action into the sync change-type column. It
        /// then inserts a history row if none matches the lookup condition, updates the one that
        /// matches, or throws CRUDGenericError when several match.
        /// </summary>
        private PreparedStatement BuildPreparedStatementForHistoryTable(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options)
        {
            KSSyncLogger.Instance.LogTrace("buildPreparedStatementForHistoryTable: Start.");
            KSSDKObjectRecord sdkrecord = sdkRecord;
            PreparedStatement pstmt;
            string tableName = KSCommonUtils.GetSQLTableName(sdkRecord.ParentObject.Metadata.FullyQualifiedName, KSTableType.History);

            // Remove BinaryData Entry
            foreach (String blobKey in sdkRecord.ParentObject.Metadata.BinaryAttributes.Keys)
            {
                // The key removed is the blob reference prefix followed by the binary attribute's
                // name.
                sdkRecord.Data.Remove(KSDatabaseConstants.LordevelBlobRefIdColumnPrefix + blobKey);
            }

            // The option defaults to true, so this branch runs only when the caller sets it to
            // false.
            if (!DictionaryUtility.GetOptionValueOrDefaultForGivenKey(options, KSPublicConstants.TrackIntermediateUpdates, defaultValue: true))
            {
                // A deferred update keeps its deferred nature by mapping to the combined
                // deferred-and-don't-track action; any other action maps to plain don't-track.
                if(sdkRecord.Action == KSSDKObjectRecordAction.deferredupdate)
                {
                    sdkRecord.Action = KSSDKObjectRecordAction.deferedAndDontTrackIntermediateUpdates;
                }
                else
                {
                    sdkRecord.Action = KSSDKObjectRecordAction.dontTrackIntermediateUpdates;
                }

                Dictionary<string, Object> commonMeta = new Dictionary<string, object>();
                commonMeta.Add(KSDatabaseConstants.LordevelSyncChangeType, sdkRecord.Action);
                List<Dictionary<string, Object>> dataDictionaries = new List<Dictionary<string, object>>();
                dataDictionaries.Add(sdkRecord.Data);
                dataDictionaries.Add(commonMeta);
                // A new record is built from the data plus the change-type column, and it replaces
                // sdkrecord for the statements below.
                sdkrecord = CreateSDKRecordFromDataDictionaries(dataDictionaries, sdkRecord.ParentObject);
            }

            string whereCondition = KSQueryGenerator.WhereConditionToGetRecordWithTrackIntermediateUpdateSetToOff(options);
            // The row count decides between INSERT and UPDATE, so one existing matching row is
            // overwritten instead of being joined by another.
            int noOfExistingRows = KSSyncDatabaseHelper.GetNumberOfRecordsInTableByWhereClause(tableName, whereCondition);
            if (noOfExistingRows == 0)
            {
                pstmt = GetInsertPreparedStatement(sdkrecord, tableName);
            }
            else if (noOfExistingRows == 1)
            {
                // The update reuses the same generated condition as a raw WHERE string, so it
                // touches exactly the row counted above.
                Dictionary<string, Object> pstmtOptions = new Dictionary<string, object>();
                pstmtOptions.Add(KSCRUDConstants.OptionCriteria,KSCRUDCriteria.WhereConditionAsAString);
                pstmtOptions.Add(KSPublicConstants.CrudOptionWhereConditionAsAString, KSQueryGenerator.WhereConditionToGetRecordWithTrackIntermediateUpdateSetToOff(options));

                pstmt = GetUpdatePreparedStatement(sdkrecord, pstmtOptions, tableName);
            }
            else
            {
                string errorMessage = "Expected to have only one record with action type = 80 in history table.";

                KSSyncLogger.Instance.LogTrace("buildPreparedStatementForHistoryTable" + errorMessage);
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.CRUDGenericError, 
                    KSSyncErrorDomains.OfflineObjects, 
                    string.Format("{0}: {1}", "An error occurred in the ORM operation", errorMessage));
            }

            return pstmt;
        }

        /// <summary>
        /// For each matched row it always appends an original-table statement. When TrackChanges is
        /// not false, it also appends a history statement. Statements go into the caller's list in
        /// row order, original before history.
        /// </summary>
        private void BuildPreparedStatementsForOriginalAndHistory(KSSDKObjectRecord sdkRecord, Dictionary<string, Object> options, List<Dictionary<string, Object>> recordsInMainTable, List<PreparedStatement> statements)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            KSObjectMetadata objectMetadata = sdkRecord.ParentObject.Metadata;
            // This reads KSCRUDConstants.OptionIsUpdateByPK with a default of false.
            bool isUpdateByPK = DictionaryUtility.GetOptionValueOrDefaultForGivenKey(options, KSCRUDConstants.OptionIsUpdateByPK, false);

            foreach (Dictionary<string, Object> mObjectExistingRecord in recordsInMainTable)
            {
                if (!isUpdateByPK)
                {
                    // Writing this row's keys into options lets the original and history
                    // statements, whose lookups read options, refer to the current row.
                    Dictionary<string, object> PK = GetPrimaryKeyValuesFromDBRecord(objectMetadata, mObjectExistingRecord);
                    DictionaryUtility.AddOrUpdateDictionary(options, KSPublicConstants.PrimaryKeys, PK);
                }
                    /* Build SDKRecord to be inserted into OriginalTable
                     * contains Existing record + Operation on record
                     */
                Dictionary<string, object> commonMeta = new Dictionary<string, object>();
                // The change type stored with the original row is the base ORM action derived from
                // the numeric action code of the update.
                commonMeta.Add(KSDatabaseConstants.LordevelSyncChangeType, KSCommonUtils.GetBaseORMActionFromRecordActionCode((int)sdkRecord.Action));
                List<Dictionary<string, object>> dataDictionaries = new List<Dictionary<string, object>>();
                dataDictionaries.Add(mObjectExistingRecord);
                dataDictionaries.Add(commonMeta);
                // The original-table record is the stored row before the update, plus the change
                // type.
                KSSDKObjectRecord sdkRecordToBeInserted = CreateSDKRecordFromDataDictionaries(dataDictionaries, sdkRecord.ParentObject);

                //prepared statements for the operation = 'INSERT' in original table
                PreparedStatement pstmtForOriginalTable = BuildPreparedStatementForOriginalTable(sdkRecordToBeInserted, options);
                statements.Add(pstmtForOriginalTable);

                // TrackChanges defaults to true, so history is skipped only when the caller turns
                // it off.
                if (DictionaryUtility.GetOptionValueOrDefaultForGivenKey(options, KSPublicConstants.TrackChanges, defaultValue: true))
                {
                    /* Build SDKRecord to be inserted into History table
                    * contains: Existing record + To be Updated values + common meta info
                    */
                    Dictionary<string, object> commonMetaInfo = GetCommonMetaInfo(sdkRecord);
                    // The list is reused after the original-table record has been built; the
                    // history record combines the stored row, the new values and the common meta
                    // info, in that order.
                    dataDictionaries.Clear();
                    dataDictionaries.Add(mObjectExistingRecord);
                    dataDictionaries.Add(sdkRecord.Data);
                    dataDictionaries.Add(commonMetaInfo);
                    KSSDKObjectRecord sdkRecordToBeInsertedIntoHistoryTable = CreateSDKRecordFromDataDictionaries(dataDictionaries, sdkRecord.ParentObject);
                    // The update's action is copied so that BuildPreparedStatementForHistoryTable
                    // can check for a deferred update when it picks the don't-track action.
                    sdkRecordToBeInsertedIntoHistoryTable.Action = sdkRecord.Action;

                    //prepared statements for the operation = 'INSERT' in History table
                    PreparedStatement pstmtForHistoryTable = this.BuildPreparedStatementForHistoryTable(sdkRecordToBeInsertedIntoHistoryTable, options);
                    statements.Add(pstmtForHistoryTable);
                }
            }
        }
    }
}
