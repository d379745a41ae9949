/*
 * Deletes records of an offline object through one shared manager, with optional cascading to
 * child records. Perform checks change-tracking options and sets the delete criteria. Unless
 * validation is skipped, it validates the options and each matching main-table row.
 * PerformDBOperation then collects all statements into one list and runs them as a single
 * transaction. The list holds the main-table delete by criteria, then for every matched row its
 * cascaded child deletes, an original-table statement and, when change tracking is on, a
 * history-table statement. Cascading recurses through child relationships and throws a
 * referential-integrity error when a non-cascading relationship still has child rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Database.QueryBuilder;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Logger;
using OfflineObjects.ObjectModel;
using OfflineObjects.Utils;

using SDKCommons.Database;
using SDKCommons.CommonUtility;
using SDKCommons.Exceptions;
using SDKCommons.Database.QueryBuilder;

namespace OfflineObjects.ORMManager
{
    internal class KSDeleteORMManager : KSBaseORMManager
    {
        /// <summary>
        /// Private constructor, so the only instance is the one created through Instance.
        /// </summary>
        private KSDeleteORMManager()
        {
        }
		
		 //Using Lazy<T> to ensure a thread-safe singleton construction
        private static readonly Lazy<KSDeleteORMManager> lazy =
           new Lazy<KSDeleteORMManager>(() => new KSDeleteORMManager());

        /// <summary>
        /// Created on first access and reused for every delete; the shown members keep no instance
        /// fields, so all per-call state travels in the options dictionary.
        /// </summary>
        public static KSDeleteORMManager Instance { get { return lazy.Value; } }
        
        /// <summary>
        /// The caller's options are modified: criteria is set here, and for a delete that is not by
        /// primary key, BuildPreparedStatements overwrites the "primaryKeys" entry for each matched
        /// row. Returns true once the statements have been executed.
        /// </summary>
        public override object Perform(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("perform : Start.");

            //1. Validate options
            if (AreChangeTrackingOptionsValid(options))
            {
                // Only a true result is logged; execution continues to the next step in either
                // case.
                KSSyncLogger.Instance.LogInfo(" areOptionsValid : Change Tracking option validation is successful");
            }

            //Check and add the criteria to options if relevant options are available else raise exception
            SetCriteriaInOptions(options);

            // Criteria must be in options before PerformDBOperation, because
            // BuildPreparedStatementForMainTable reads the "criteria" entry to choose its where
            // clause. When validation is skipped, control goes straight to the database step.
            if (!KSOptionsHelper.SkipValidation(options))
            {
                bool isDeleteByPK = false;
                // The flag selects which option check runs and whether each row's primary keys are
                // later copied into options.
                DictionaryUtility.TryGetValue(options, "isDeleteByPK", out isDeleteByPK);

                // Read once here and used twice: record validation skips the earlier-deferral
                // check when it is set, and the record is marked after validation.
                bool isSDKRecordToBeDeferred = IsSDKRecordToBeDeferredFromUpload(options);

                if (isDeleteByPK) //deleteByPK
                {
                    if (KSOptionsHelper.ArePrimaryKeysSentInOptionsValid(options))
                    {
                        KSSyncLogger.Instance.LogInfo("Options validation for deleteByPK is successful");
                    }
                }
                else //delete
                {
                    if (AreOptionsValid(options))
                    {
                        KSSyncLogger.Instance.LogInfo("Options validation for delete is successful");
                    }
                }
                var newOptions = new Dictionary<string, object>();
                // IsSDKRecordValid writes each row's primary keys into "primaryKeys", so it gets a
                // copy and those writes land there, not in the options handed to
                // PerformDBOperation.
                newOptions.MergeDictionary(options);
                if (IsSDKRecordValid(sdkRecord, newOptions, isSDKRecordToBeDeferred, isDeleteByPK))
                {
                    KSSyncLogger.Instance.LogInfo("Record validation is successful");
                }

                // Marking comes after record validation, so a check that throws above leaves the
                // record unmarked.
                if (isSDKRecordToBeDeferred)
                {
                    this.MarkSDKRecordAsDeferredFromUpload(sdkRecord);
                }
            }
            //4. Perform DB operation
            return this.PerformDBOperation(sdkRecord, options);
        }

        /// <summary>
        /// Runs per-row checks against the rows currently in the main table and always returns
        /// true; a violation surfaces as an exception from a called check, e.g.
        /// DoParentRecordHaveAssociatedChildRecords throws when children exist. With zero matching
        /// rows, nothing is checked.
        /// </summary>
        private bool IsSDKRecordValid(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options, bool isRecordToBeDeferred, bool isDeleteByPK)
        {
            KSSyncLogger.Instance.LogTrace("isSDKRecordValid : Start.");
            var metadata = sdkRecord.ParentObject.Metadata;
            var recordsInMainTable = this.GetExistingRecordsFromMainTable(sdkRecord, options);

            foreach (var record in recordsInMainTable)
            {
                // For a criteria-based delete, each row's own key values replace "primaryKeys", so
                // AddPrimaryKeysToSDKRecord and the deferral check see that row; for delete by
                // primary key, the caller's keys are used unchanged.
                if (!isDeleteByPK)
                {
                    Dictionary<string, object> primaryKeyValues;
                    primaryKeyValues = this.GetPrimaryKeyValuesFromDBRecord(metadata, record);
                    options.AddOrUpdateDictionary("primaryKeys", primaryKeyValues);
                }
                var sdkRecordWithPrimaryKeys = this.AddPrimaryKeysToSDKRecord(sdkRecord, options);
                var recordInMaintable = new KSSDKObjectRecord(record, sdkRecord.ParentObject);
                // The child check runs only when the object has child relationships and none of
                // them cascades; if any relationship cascades, the non-cascading ones are checked
                // later in BuildStatementsForChildEntity instead.
                if (metadata.ChildRelationships != null && metadata.ChildRelationships.Count > 0 && !IsCascadeDeleteEnabled(metadata))
                {
                    if (!this.DoParentRecordHaveAssociatedChildRecords(recordInMaintable))
                    {
                        KSSyncLogger.Instance.LogInfo("The given record don't have associated Child records.");
                    }
                }
                // A record that is being deferred now skips the check for an earlier deferral.
                if (!isRecordToBeDeferred)
                {
                    if (!this.CheckIfRecordIsAlreadyDeferredFromUpload(sdkRecordWithPrimaryKeys))
                    {
                        KSSyncLogger.Instance.LogInfo("Record doesn't have any previous deferred action history. Hence valid");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One cascading relationship is enough, e.g. relationships with Cascade values false and
        /// true give true.
        /// </summary>
        static bool IsCascadeDeleteEnabled(KSObjectMetadata metadata)
        {
            return metadata.ChildRelationships.Any(x => x.Cascade == true);
        }

        /// <summary>
        /// Never returns true: it returns false when no relationship has child rows and throws
        /// CRUDReferentialIntegrityViolation at the first relationship that has any, so a normal
        /// return means there are no children.
        /// </summary>
        private bool DoParentRecordHaveAssociatedChildRecords(KSSDKObjectRecord sdkRecord)
        {
            KSSyncLogger.Instance.LogTrace("doParentRecordHaveAssociatedChildRecords: Start.");
            KSObjectMetadata metadata = sdkRecord.ParentObject.Metadata;
            KSSyncLogger.Instance.LogDebug("doParentRecordHaveAssociatedChildRecords: Validating SDK object record " + sdkRecord.Data);
            var relationships = metadata.ChildRelationships;
            KSSyncLogger.Instance.LogInfo("doParentRecordHaveAssociatedChildRecords: child relationships count " + relationships.Count);
            foreach (var relationship in relationships)
            {
                var childRecords = this.FetchChildRecordsForRelationship(relationship, sdkRecord);
                if (childRecords.Count == 0)
                {
                    KSSyncLogger.Instance.LogInfo("doParentRecordHaveAssociatedChildRecords: The given record have no associated child records.");
                    continue;
                }
                else
                {
                    string message = "The given record have associated child records. So the given record cannot be deleted";
                    KSSyncLogger.Instance.LogError("doParentRecordHaveAssociatedChildRecords" + message);
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDReferentialIntegrityViolation,
                            "OfflineObjectsError", string.Format("{0}: {1}", "Foreign key constraint violation error", message));
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the side of the relationship that holds the related rows: for OneToMany the target
        /// object, for ManyToOne the source object, with the attribute sets swapped to match. Any
        /// other relationship type passes nulls on to GetRelatedRecordsForGivenRecord.
        /// </summary>
        private List<Dictionary<string, object>> FetchChildRecordsForRelationship(KSRelationship relationship, KSSDKObjectRecord sdkRecord)
        {
            HashSet<KSObjectAttribute> currentObjectAttributes = null;
            HashSet<KSObjectAttribute> relatedObjectAttributes = null;
            KSObjectMetadata relatedObjectMetadata = null;
            if (relationship.Type == KSRelationshipType.OneToMany)
            {
                relatedObjectMetadata = relationship.TargetObject;
                currentObjectAttributes = relationship.TargetAttributes;
                relatedObjectAttributes = relationship.SourceAttributes;
            }
            else if (relationship.Type == KSRelationshipType.ManyToOne)
            {
                relatedObjectMetadata = relationship.SourceObject;
                currentObjectAttributes = relationship.SourceAttributes;
                relatedObjectAttributes = relationship.TargetAttributes;
            }

            return this.GetRelatedRecordsForGivenRecord(
                sdkRecord,
                relatedObjectMetadata,
                currentObjectAttributes,
                relatedObjectAttributes);
        }

        /// <summary>
        /// Re-reads the main-table rows with the final criteria. Zero rows raises
        /// CRUDRecordNotInMainTable instead of running an empty delete, so a successful call has
        /// matched at least one row.
        /// </summary>
        protected override object PerformDBOperation(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("performDBOperation: Start.");
            var metadata = sdkRecord.ParentObject.Metadata;
            var mainTable = metadata.FullyQualifiedName;
            var recordsInMainTable = this.GetRecordsByCriteria(options, metadata, mainTable);

            if (recordsInMainTable != null && recordsInMainTable.Count > 0)
            {
                var statements = this.BuildPreparedStatements(sdkRecord, options, recordsInMainTable);
                // Every collected statement, for the main table, the cascaded children, the
                // original table and history, runs in this one transaction call.
                KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(statements);
            }
            else
            {
                KSSyncLogger.Instance.LogError("Error in fetching record from main table!");
                string message = "Error in fetching record from main table!";
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDRecordNotInMainTable,
                    "OfflineObjectsError",
                    string.Format("{0}: {1}", "No record found in the database for given columns values or where condition", message));
            }
            return true;
        }

        /// <summary>
        /// List order: the main-table delete built from the criteria comes first, then for each
        /// matched row its cascaded child statements, followed by its original-table statement and,
        /// if tracking is on, its history statement.
        /// </summary>
        private List<PreparedStatement> BuildPreparedStatements(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options, List<Dictionary<string, object>> recordsInMainTable)
        {
            KSSyncLogger.Instance.LogTrace("Start.");
            var metadata = sdkRecord.ParentObject.Metadata;
            bool isDeleteByPK = false;
            DictionaryUtility.TryGetValue(options, "isDeleteByPK", out isDeleteByPK);
            var statements = new List<PreparedStatement>();
            var newOptions = new Dictionary<string, object>();
            // The main-table statement is built from a copy taken before the loop, so it keeps the
            // caller's criteria while the loop below rewrites "primaryKeys".
            newOptions.MergeDictionary(options);
            //Add delete statement for main table.
            statements.Add(this.BuildPreparedStatementForMainTable(sdkRecord, newOptions));

            foreach (var record in recordsInMainTable)
            {
                if (!isDeleteByPK)
                {
                    Dictionary<string, object> primaryKeyValues = this.GetPrimaryKeyValuesFromDBRecord(metadata, record);
                    // This writes into the caller's options, so the original and history
                    // statements built for this row below are keyed by this row's primary key.
                    options.AddOrUpdateDictionary("primaryKeys", primaryKeyValues);
                }
                //add statement for  for each relation with cascade type. do below mentioned steps recursively, until there is not cascade relations
                //add delete statements for child tables
                //get all the child records associated with the parent record
                if (IsCascadeDeleteEnabled(metadata))
                {
                    // The stored database row is wrapped so the foreign-key values for the cascade
                    // are taken from it rather than from the caller's record.
                    KSSDKObjectRecord sdkRecordFromMainTable = new KSSDKObjectRecord(record, sdkRecord.ParentObject);
                    sdkRecordFromMainTable.Action = KSSDKObjectRecordAction.delete;
                    var childRelations = sdkRecordFromMainTable.ParentObject.Metadata.ChildRelationships;
                    this.BuildStatementsForChildEntity(sdkRecordFromMainTable, childRelations, statements, options);
                }

                this.BuildPreparedStatementsForOriginalAndHistory(sdkRecord, options, record, statements);
            }

            return statements;
        }


        /// <summary>
        /// Chooses the where clause from options["criteria"]. PrimaryKeys and WhereConditionAsAMap
        /// turn their dictionary into ordered column/value pairs, WhereConditionAsAString passes
        /// the text as given, and None adds no where condition. A criteria value outside these four
        /// leaves the result null.
        /// </summary>
        private PreparedStatement BuildPreparedStatementForMainTable(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("buildPreparedStatementForMainTable: Start.");
            var metadata = sdkRecord.ParentObject.Metadata;
            var mainTable = metadata.FullyQualifiedName;
            try
            {
                var ormBuilder = PreparedStatementBuilderFactory.GetPreparedStatementForTableName(mainTable, PreparedStatementBuilderType.Delete);
                PreparedStatement preparedStatement = null;
                List<OrderedDictionary> whereConditionColumnValuePairs = null;

                var criteria = KSCRUDCriteria.None;
                DictionaryUtility.TryGetValue(options, "criteria", out criteria);
                switch (criteria)
                {
                    case KSCRUDCriteria.PrimaryKeys:
                        whereConditionColumnValuePairs = KSCommonUtils.ConvertToOrderedKeyValuePairs(options.GetValueForKey("primaryKeys") as Dictionary<string, object>, metadata);
                        preparedStatement = ormBuilder.AddWhereConditionMap(whereConditionColumnValuePairs)
                                                      .Build();
                        break;

                    case KSCRUDCriteria.WhereConditionAsAMap:
                        whereConditionColumnValuePairs = KSCommonUtils.ConvertToOrderedKeyValuePairs(options.GetValueForKey("whereCondition") as Dictionary<string, object>, metadata);
                        preparedStatement = ormBuilder.AddWhereConditionMap(whereConditionColumnValuePairs)
                                                      .Build();
                        break;

                    case KSCRUDCriteria.WhereConditionAsAString:
                        string whereClause = options.GetValueForKey("whereConditionAsAString")?.ToString();
                        preparedStatement = ormBuilder.AddWhereConditionAsString(whereClause)
                                                      .Build();
                        break;
                    case KSCRUDCriteria.None:
                        preparedStatement = ormBuilder.Build();
                        break;
                }
                return preparedStatement;
            }
            catch (SDKCommons.Exceptions.DatabaseException dbException)
            {
                // Database errors are rewrapped with the same code, domain and message, so callers
                // only handle KSOfflineObjectsException.
                throw new KSOfflineObjectsException(dbException.ErrorCode, dbException.Domain, dbException.Message, dbException);
            }
        }

        /// <summary>
        /// Handles every child-object row matching the foreign-key values, depth first. For each
        /// row, its own cascading children are handled first, then its original-table statement
        /// and, unless trackChanges is false, its history statement. Finally, one main-table delete
        /// matches all of these rows by the foreign-key map. With no matching rows nothing is
        /// added, which ends the recursion.
        /// </summary>
        private void BuildStatementsForCascadeDeleteOfChildRecords(KSSDKObject sdkObject, Dictionary<string, object> foreignKeyDictionary, List<PreparedStatement> statements, Dictionary<string, object> crudOptions)
        {
            var childRelations = sdkObject.Metadata.ChildRelationships;
            var recordsInmainTable = KSSyncDatabaseHelper.GetRecordsInTableByWhereCondition(KSTableType.Main, foreignKeyDictionary, sdkObject.Metadata);
            if (recordsInmainTable != null && recordsInmainTable.Count > 0)
            {
                foreach (var record in recordsInmainTable)
                {
                    KSSDKObjectRecord sdkRecordFromMainTable = new KSSDKObjectRecord(record, sdkObject);
                    sdkRecordFromMainTable.Action = KSSDKObjectRecordAction.delete;
                    if (childRelations != null && childRelations.Count > 0)
                    {
                        this.BuildStatementsForChildEntity(sdkRecordFromMainTable, childRelations, statements, crudOptions);
                    }
                    //build  delete statements for original table.and statement for history table
                    Dictionary<string, object> dataDict = new Dictionary<string, object>();
                    // Here the change type is the record's action value itself, which is set to
                    // delete just above.
                    dataDict.Add("konysyncchangetype", sdkRecordFromMainTable.Action);
                    List<Dictionary<string, object>> recordDicList = new List<Dictionary<string, object>>(4);
                    recordDicList.Add(record);
                    recordDicList.Add(dataDict);
                    // Keyed by this child row's own primary key rather than the caller's options,
                    // so each descendant's original and history statements target that row alone.
                    var pk = sdkRecordFromMainTable.GetPrimaryKeyValueDictionaryOfRecord(sdkRecordFromMainTable.ParentObject.Metadata.PrimaryKey.KeyNames);
                    var primarykeyDic = new Dictionary<string, object>();
                    primarykeyDic.Add("primaryKeys", pk);
                    KSSDKObjectRecord newRecord = this.CreateSDKRecordFromDataDictionaries(recordDicList, sdkRecordFromMainTable.ParentObject);
                    statements.Add(this.BuildPreparedStatementForOriginalTable(newRecord, primarykeyDic));
                    // trackChanges defaults to true when absent, as in
                    // BuildPreparedStatementsForOriginalAndHistory.
                    if (DictionaryUtility.GetOptionValueOrDefaultForGivenKey(crudOptions, "trackChanges", true))
                    {
                        var commonMetaInfo = this.GetCommonMetaInfo(sdkRecordFromMainTable);
                        recordDicList.Clear();
                        recordDicList.Add(record);
                        recordDicList.Add(commonMetaInfo);
                        var recordForHistoy = this.CreateSDKRecordFromDataDictionaries(recordDicList, sdkRecordFromMainTable.ParentObject);
                        statements.Add(this.BuildPreparedStatementForHistoryTable(recordForHistoy, primarykeyDic));
                    }
                }
                // The empty record only supplies the child object for its table name; the rows to
                // delete are selected by the foreign-key where map.
                var sdkRecord = new KSSDKObjectRecord(new Dictionary<string, object>(), sdkObject);
                Dictionary<string, object> crudOpts = new Dictionary<string, object>(4);

                crudOpts.Add("criteria", KSCRUDCriteria.WhereConditionAsAMap);
                crudOpts.Add("whereCondition", foreignKeyDictionary);
                PreparedStatement mainTableStatement = this.BuildPreparedStatementForMainTable(sdkRecord, crudOpts);
                statements.Add(mainTableStatement);
            }
        }

        /// <summary>
        /// For each cascading relationship, it resolves the child object's name and the foreign-key
        /// values from sdkRecord, then recurses. A non-cascading relationship that still has child
        /// rows throws CRUDReferentialIntegrityViolation, aborting the delete before any statement
        /// is executed.
        /// </summary>
        private void BuildStatementsForChildEntity(KSSDKObjectRecord sdkRecord, List<KSRelationship> childRelations, List<PreparedStatement> statements, Dictionary<string, object> options)
        {
            foreach (var relation in childRelations)
            {
                if (relation.Cascade)
                {
                    String entityName = null;
                    // OneToMany children live in the target object and ManyToOne children in the
                    // source; other types leave the name null.
                    if (relation.Type == KSRelationshipType.OneToMany)
                    {
                        entityName = relation.TargetObject.Name;
                    }
                    else if (relation.Type == KSRelationshipType.ManyToOne)
                    {
                        entityName = relation.SourceObject.Name;
                    }
                    var kSSDKObject = new KSSDKObject(entityName, true, "lordevel_unnamed", "");
                    var foreignKeyDictionary = this.GetForeignKeyValueDictionaryFromRelation(relation, sdkRecord);

                    this.BuildStatementsForCascadeDeleteOfChildRecords(kSSDKObject, foreignKeyDictionary, statements, options);
                }
                else if (this.FetchChildRecordsForRelationship(relation, sdkRecord).Count > 0)
                {
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDReferentialIntegrityViolation,
                                                        "OfflineObjectsError", string.Format("{0}: {1}",
                                                        "Foreign key constraint violation error",
                                                        "Cascade delete is false in the relation hierarchy. Delete operation can't be performed on the object: " + relation.TargetObject.Name));
                }
            }
        }

        /// <summary>
        /// options must already hold this row's "primaryKeys", either set by the caller's loop or
        /// supplied for delete by primary key. The history statement is added only when
        /// trackChanges is absent or true.
        /// </summary>
        private void BuildPreparedStatementsForOriginalAndHistory(KSSDKObjectRecord sdkRecord, Dictionary<string, object> options, Dictionary<string, object> record, List<PreparedStatement> statements)
        {
            KSSyncLogger.Instance.LogTrace("Start");
            //delete dictionary to construct delete statement
            Dictionary<string, object> dataDict = new Dictionary<string, object>();
            // The change type is converted from the record's numeric action code.
            dataDict.Add("konysyncchangetype", KSCommonUtils.GetBaseORMActionFromRecordActionCode((int)sdkRecord.Action));
            List<Dictionary<string, object>> recordDicList = new List<Dictionary<string, object>>();
            recordDicList.Add(record);
            recordDicList.Add(dataDict);

            KSSDKObjectRecord newRecord = this.CreateSDKRecordFromDataDictionaries(recordDicList, sdkRecord.ParentObject);
            PreparedStatement batchDeleteOriginalTb = this.BuildPreparedStatementForOriginalTable(newRecord, options);
            statements.Add(batchDeleteOriginalTb);

            //insert to history only if change tracking is enabled
            if (DictionaryUtility.GetOptionValueOrDefaultForGivenKey(options, "trackChanges", true))
            {
                var commonMetaInfo = this.GetCommonMetaInfo(sdkRecord);
                recordDicList.Clear();
                recordDicList.Add(record);
                recordDicList.Add(commonMetaInfo);
                var recordForHistoy = this.CreateSDKRecordFromDataDictionaries(recordDicList, sdkRecord.ParentObject);
                statements.Add(this.BuildPreparedStatementForHistoryTable(recordForHistoy, options));
            }
        }
    }
}
