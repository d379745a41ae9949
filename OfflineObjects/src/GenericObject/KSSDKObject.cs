/*
 * Represents one offline-synced object, named by Name and Namespace. It keeps an in-memory record
 * set, with each record also filed in a list for its action. Its public methods run local CRUD
 * through ORM managers from a factory, plus rollback, mark-for-upload, deferred-record reads and
 * data clearing through a database helper. Its explicit interface members build and parse download
 * and upload request packets and persist responses and delta context. Filter is set while building
 * a download request and read by the query parameters and delta-context lookups, until
 * ClearObjectsToPersist resets it. ParseDownloadResponse fills SdkObjectsForUploadAndDownload,
 * which PersistDownloadChangesWithDeltaContext then commits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Engine;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.Interfaces.CRUD;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Interfaces.PayloadBuilders;
using OfflineObjects.Logger;
using OfflineObjects.ObjectModel;
using OfflineObjects.ORMManager;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Setup;
using OfflineObjects.Stats;
using OfflineObjects.UploadCache;
using OfflineObjects.Utils;
using OfflineObjects.Utils.Factory;
using OfflineObjects.MetadataParser.Keys;
using OfflineObjects.SyncMFInterface;
using SDKCommons;
using SDKCommons.Database.QueryBuilder;
using SDKCommons.Exceptions;
using SDKCommons.Database;
using CommonUtility = SDKCommons.CommonUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace OfflineObjects.GenericObject 
{
    /// <summary>
    /// Mode is set to Offline in the constructor and nowhere else in this class, so AssertMode
    /// passes for every instance built here. Metadata is the per-object description that endpoints,
    /// versions, primary keys, attributes and table names are read from.
    /// </summary>
    internal class KSSDKObject : ISyncableObject, IUploadableObject, ICommonCapabilities, IDownloadableObject, IPersistableObject, IOfflineCapabilities, ICRUDable
    {
        /// <summary>
        /// Backing field for Mode. It is written only through the locked setter, but the getter
        /// reads it without the lock.
        /// </summary>
        private KSSDKObjectMode mode;
        internal String Name { get; set; }
        internal String Namespace { get; set; }
      
        private string filter;
        public KSObjectMetadata Metadata { get; private set; }
        private LinkedList<ISyncListener> SyncListeners { get; set; }
        private ISyncProgressEventListener syncProgressEventListener;
       /// <summary>
       /// Primary-key objects gathered from uploaded objects in PopulateCurrentSDKObject. They are
       /// added there but never removed; only InitSyncObject replaces the set.
       /// </summary>
       internal HashSet<JObject> SetOfPrimaryKeyValuePairs { get; set; }
        /// <summary>
        /// Holds one list per action for create, delete, partialupdate, update and read. A record
        /// in Records with one of those actions also sits in the matching list, and the Add/Remove
        /// helpers below keep both in step.
        /// </summary>
        public Dictionary<KSSDKObjectRecordAction, List<KSSDKObjectRecord>> ClassifiedRecordsWithAction { get; private set; }

        /// <summary>
        /// AsReadOnly wraps the live Records list, so later changes to Records show through this
        /// view.
        /// </summary>
        private ReadOnlyCollection<KSSDKObjectRecord> ImmutableRecords { get { return Records.AsReadOnly(); } }

        /// <summary>
        /// Only the private setter takes a lock on this instance; outside code that also locks on
        /// the object would contend with it.
        /// </summary>
        internal KSSDKObjectMode Mode
        {
            get
            {
                return mode;
            }
            private set
            {
                lock (this)
                {
                    mode = value;
                }
            }
        }
        
        /// <summary>
        /// Set by ParseDownloadResponse from the response's "dataObjects" entry and committed by
        /// PersistDownloadChangesWithDeltaContext. ClearObjectsToPersist sets it back to null.
        /// </summary>
        private List<KSSDKObject> SdkObjectsForUploadAndDownload { get; set; }
        
        /// <summary>
        /// The full record list. The classified lists hold the same record objects, sorted by
        /// Action.
        /// </summary>
        internal List<KSSDKObjectRecord> Records { get; set; }

        /// <summary>
        /// A sync at object level names only this object, by its fully qualified name.
        /// </summary>
        List<string> ISyncableObject.ObjectNames => new List<string>() { (this as ICommonCapabilities).FullyQualifiedName };

        /// <summary>
        /// Each read runs a fresh delta-context lookup for the current Filter, so it can throw the
        /// same errors as GetDeltaContext.
        /// </summary>
        List<Dictionary<string, object>> IDownloadableObject.DeltaContext => GetDeltaContext();

        /// <summary>
        /// Persistence after upload always covers just this instance.
        /// </summary>
        List<KSSDKObject> IPersistableObject.ObjectsToPersist => new List<KSSDKObject>{ this };

        private string Filter { get => filter; set => filter = value; }

        /// <summary>
        /// When objectServiceName is blank, metadata is looked up by object name and namespace, and
        /// the service name is then copied from that metadata. Otherwise the lookup is scoped to
        /// the given service. With shouldHaveMetadata false, Metadata stays null, so Version throws
        /// and members that read Metadata cannot be used. For example, name "Order" with the
        /// default namespace gives the fully qualified name "Order".
        /// </summary>
        public KSSDKObject(string name, bool shouldHaveMetadata = true, String ksNamespace = "lordevel_unnamed", string objectServiceName = "")
        {
            // Whitespace-only names are rejected too. The error is logged before the exception is
            // thrown.
            if (String.IsNullOrWhiteSpace(name)) {
                KSSyncLogger.Instance.LogError("SDK Object name cannot be nil/empty.");
                throw new KSOfflineObjectsException(2401, "OfflineObjectsError", "SDK Object name cannot be nil/empty.");
            }
            Name = name;
            (this as ICommonCapabilities).ObjectServiceName = objectServiceName;
            Namespace = ksNamespace;
            Mode = KSSDKObjectMode.Offline;
            // An empty filter means download requests carry no $filter. Delta context is then
            // stored and looked up under an empty filter value.
            Filter = string.Empty;
            if (shouldHaveMetadata)
            {
                if (string.IsNullOrWhiteSpace(objectServiceName))
                {
                    Metadata = KSSetupManager.Instance.ObjectMetadataForSDKObjectName(Name, Namespace);
                    (this as ICommonCapabilities).ObjectServiceName = Metadata.ObjectServiceName;
                }
                else
                {
                    Metadata = KSSetupManager.Instance.ObjectMetadataForSDKObjectName((this as ICommonCapabilities).ObjectServiceName, Name, Namespace);
                }
            }
            // Runs last, so the collections exist before the instance is used.
            InitSyncObject();
        }

        /// <summary>
        /// Calling this again replaces every collection. Current records, their classification, all
        /// listeners and gathered primary keys are dropped without unclassifying, so records keep
        /// their ParentObject.
        /// </summary>
        internal void InitSyncObject()
        {
            InitRecordsArray();
            InitClassificationDictionary();
            InitListeners();
            // A fresh set is created here; PopulateCurrentSDKObject only ever adds to it.
            SetOfPrimaryKeyValuePairs = new HashSet<JObject>();
        }

        private void InitRecordsArray()
        {
            Records = new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity);
        }

        private void InitClassificationDictionary()
        {
            // All five action keys are added up front. Classification lookups therefore find a
            // list for any action that IncludeRecordFromClassification accepts, unless the
            // dictionary is changed elsewhere.
            ClassifiedRecordsWithAction = new Dictionary<KSSDKObjectRecordAction, List<KSSDKObjectRecord>>(10);
            ClassifiedRecordsWithAction.Add(KSSDKObjectRecordAction.create, new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity));
            ClassifiedRecordsWithAction.Add(KSSDKObjectRecordAction.delete, new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity));
            ClassifiedRecordsWithAction.Add(KSSDKObjectRecordAction.partialupdate, new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity));
            ClassifiedRecordsWithAction.Add(KSSDKObjectRecordAction.update, new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity));
            ClassifiedRecordsWithAction.Add(KSSDKObjectRecordAction.read, new List<KSSDKObjectRecord>(KSConstants.CollectionDefaultCapacity));
        }

        private void InitListeners()
        {
            SyncListeners = new LinkedList<ISyncListener>();
            // Only one progress listener can be held. Null means none, and
            // SubscribeForSyncProgressEvents relies on that.
            syncProgressEventListener = null;
        }

        // Common Capabilities
        #region -ICommonCapabilities members-

        KSSyncLevel ICommonCapabilities.SyncLevel
        {
            // This class always reports object-level sync, unlike a sync that spans several
            // objects.
            get { return KSSyncLevel.Object; }
        }

        string ICommonCapabilities.EndPointURLString
        {
            // Reads Metadata directly, so it needs an instance built with metadata.
            get { return Metadata.EndpointURL; }
        }

        string ICommonCapabilities.FullyQualifiedName { 
            // The namespace "lordevel_unnamed", like a blank one, gives the bare name. Otherwise
            // the result is "namespace.name", which is also used for table names and delta context
            // keys.
            get { return string.IsNullOrWhiteSpace(Namespace)||Namespace.Equals("lordevel_unnamed") ? Name : Namespace + "." + Name; } 
        }
        /// <summary>
        /// Filled in by the constructor, either from the argument or from the looked-up metadata.
        /// </summary>
        string ICommonCapabilities.ObjectServiceName { get; set; }

        string ICommonCapabilities.Version
        { 
            get 
            {
                // A missing Metadata raises an error instead of returning null. Callers that check
                // the version for null, such as the request builders, see null only when Metadata
                // exists but has no version.
                if (Metadata != null)
                    return Metadata.Version;

                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncObjectEndPointVersionIsNull, "OfflineObjectsError", string.Format("{0}: {1}", "Object Service version cannot be null/empty", Name));
            } 
        }

        /// <summary>
        /// Starting a session clears any records held from before, unclassifying each one first.
        /// </summary>
        void ICommonCapabilities.PrepareForSession()
        {
            RemoveAllRecords();
        }

        #endregion

        /// <summary>
        /// A null record is ignored. List.Remove drops only the first matching entry, and the
        /// record is also taken out of its action list, which clears its ParentObject.
        /// </summary>
        public void RemoveRecord(KSSDKObjectRecord record)
        {
            if (record != null)
            {
                Records.Remove(record);
                //unclassification of record written here.
                UnclassifyRecordAndUpdateWithParent(record, null);
            }
        }

        /// <summary>
        /// Unclassification has to run before Clear. It walks Records, so clearing first would
        /// leave the action lists holding stale records with their ParentObject still set.
        /// </summary>
        internal void RemoveAllRecords()
        {
            UnclassifyRecordsAndUpdateWithParent(Records, null);
            Records.Clear();
        }

        /// <summary>
        /// The parent argument is passed on but has no effect on unclassifying.
        /// </summary>
        private void UnclassifyRecordsAndUpdateWithParent(List<KSSDKObjectRecord> records, KSSDKObject parent)
        {
            foreach (var record in records)
            {
                UnclassifyRecordAndUpdateWithParent(record, parent);
            }
        }
        /// <summary>
        /// ParentObject is cleared only when the record's action has a list and the record is an
        /// accepted action. Records with other actions keep their parent.
        /// </summary>
        private void UnclassifyRecordAndUpdateWithParent(KSSDKObjectRecord record, KSSDKObject parent)
        {
            if (IncludeRecordFromClassification(record))
            {
                List<KSSDKObjectRecord> classifiedRecords;
                if (CommonUtility.DictionaryUtility.TryGetValue<KSSDKObjectRecordAction, List<KSSDKObjectRecord>>(ClassifiedRecordsWithAction, record.Action, out classifiedRecords))
                {
                    // Removing a record that is not in the list is a no-op, so unclassifying twice
                    // does no harm.
                    classifiedRecords.Remove(record);
                    record.ParentObject = null;
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Failed to list of records with action " + record.Action + " from classified records");
                }
            }
        }

        /// <summary>
        /// Only the five actions that have lists in ClassifiedRecordsWithAction are accepted. Any
        /// other action value leaves the record in Records but outside every action list.
        /// </summary>
        private bool IncludeRecordFromClassification(KSSDKObjectRecord record)
        {
            switch (record.Action)
            {
                case KSSDKObjectRecordAction.create:
                case KSSDKObjectRecordAction.delete:
                case KSSDKObjectRecordAction.partialupdate:
                case KSSDKObjectRecordAction.update:
                case KSSDKObjectRecordAction.read:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Overload taking a list. It applies the single-record classification to each record in
        /// order.
        /// </summary>
        private void ClassifyRecordAndUpdateWithParent(List<KSSDKObjectRecord> records, KSSDKObject parent)
        {
            foreach (var record in records)
            {
                ClassifyRecordAndUpdateWithParent(record, parent);
            }
        }
        /// <summary>
        /// ParentObject is set before the list lookup, so the record gets its parent even if the
        /// lookup fails and only a log line is written.
        /// </summary>
        private void ClassifyRecordAndUpdateWithParent(KSSDKObjectRecord record, KSSDKObject parent)
        {
            if (IncludeRecordFromClassification(record))
            {
                record.ParentObject = parent;
                List<KSSDKObjectRecord> classifiedRecords;
                if (CommonUtility.DictionaryUtility.TryGetValue<KSSDKObjectRecordAction, List<KSSDKObjectRecord>>(ClassifiedRecordsWithAction, record.Action, out classifiedRecords))
                {
                    classifiedRecords.Add(record);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("Failed to get list of records with action " + record.Action + " from classfied records");
                }
            }
        }

        /// <summary>
        /// Runs the create ORM manager with the given record and options, then returns the ORM's
        /// result dictionary. Unlike the other CRUD methods, it does not add "metadata" to the
        /// options. When the engine does not treat booleans as numeric, boolean columns are turned
        /// from stored numbers into bools, for example 1L becomes true.
        /// </summary>
        public Dictionary<string, object> CreateRecordsInDatabase(KSSDKObjectRecord record, Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("CreateRecordsInDatabase Start.");
            KSSyncLogger.Instance.LogDebug("CreateRecordsInDatabase Creating records for object " + Name + " with options " + KSCommonUtils.GetKeyNamesFromKeyValueDictionary(options));
            var s = DateTime.UtcNow.Millisecond;
            Dictionary<string, object> ormResponse = null;
            try
            {
                // The "as" cast yields null when the manager returns anything other than a
                // string-keyed dictionary.
                ormResponse = 
                    KSORMManagerFactory.GetORMManager(KSSDKObjectRecordAction.create)
                                      .Perform(record, options) as Dictionary<string, object>;
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("CreateRecordsInDatabase Failed to create records in database with error: " + e);
                // SDK exceptions pass through as they are. Every other exception is wrapped below
                // with CRUDGenericError, keeping the original as the inner exception.
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("CreateRecordsInDatabase Failed to create records in database with error: " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the ORM operation", "Error while creating records in db"), e);
            }
            KSSyncLogger.Instance.LogInfo("[Performance] Create records Succeeded");
            if(!KSSyncEngine.Instance.TreatBooleanFieldValuesAsNumeric){
                // The single result is wrapped in a one-item list so it can reuse the list
                // converter, and item 0 is taken back out.
                ormResponse =  ConvertNumericValueToBoolForRecordsWithBooleanFieldsFromDB(new List<Dictionary<string, object>>() { ormResponse })[0];
            }
            return ormResponse;
        }

        /// <summary>
        /// Deletes through the delete ORM manager. Which rows are removed comes from the options,
        /// since the record passed carries no field values. Returns the manager's result cast to
        /// bool, and any other result type surfaces as a wrapped CRUDGenericError.
        /// </summary>
        public bool DeleteRecordsInDatabase(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("deleteRecordsInDatabase Start.");
            KSSyncLogger.Instance.LogDebug("deleteRecordsInDatabase Deleting records for object " + Name + " with options ");
            var s = DateTime.UtcNow.Millisecond;
            bool ormResponse;
            try
            {
                // The record has an empty value map. It only carries the delete action and a
                // reference to this object for the ORM manager.
                KSSDKObjectRecord record = new KSSDKObjectRecord( new Dictionary<string, object>(0), this);
                record.Action = KSSDKObjectRecordAction.delete;
                // A null options value is replaced so that the metadata entry can still be
                // attached.
                if (options == null)
                {
                    options = new Dictionary<string, object>();
                }
                // The metadata goes into the caller's own dictionary when one was passed, so the
                // caller sees the added "metadata" key afterwards.
                CommonUtility.DictionaryUtility.AddOrUpdateDictionary(options, "metadata", this.Metadata);
                ormResponse = (bool)KSORMManagerFactory.GetORMManager(KSSDKObjectRecordAction.delete)
                                          .Perform(record, options);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("deleteRecordsInDatabaseFailed to delete records in database with error: " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("DeleteRecordsInDatabaseFailed to delete records in database with error: " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the ORM operation", "Error while deleting records"), e);
            }
            KSSyncLogger.Instance.LogInfo("[Performance] Deleting records Succeeded", CommonUtility.PerformanceUtils.GetElapsedTimeSince((ulong)s));
            return ormResponse;
        }

        /// <summary>
        /// Reads through the read ORM manager with no record, so the options alone select the rows.
        /// The boolean conversion runs inside the try block, so a failure there is also reported as
        /// a CRUD error.
        /// </summary>
        public List<Dictionary<string, object>> ReadRecordsFromDatabaseWithOptions(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace(" readRecordsFromDatabaseWithOptions Start.");
            KSSyncLogger.Instance.LogDebug("readRecordsFromDatabaseWithOptions Reading records from db");
            var s = DateTime.UtcNow.Millisecond;
            List<Dictionary<string, object>> ormResponse = null;
            try
            {
                KSBaseORMManager readRecordsORM = KSORMManagerFactory.GetORMManager(KSSDKObjectRecordAction.read);
                if (options == null)
                {
                    options = new Dictionary<string, object>();
                }
                CommonUtility.DictionaryUtility.AddOrUpdateDictionary(options, "metadata", this.Metadata);
                // A result that is not a list of dictionaries becomes null through the "as" cast
                // and is returned as null.
                ormResponse = readRecordsORM.Perform(null, options) as List<Dictionary<string, object>>;
                if(!KSSyncEngine.Instance.TreatBooleanFieldValuesAsNumeric){
                    ormResponse = ConvertNumericValueToBoolForRecordsWithBooleanFieldsFromDB(ormResponse);
                }
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("readRecordsFromDatabaseWithOptions Failed to read records from database with error: " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("readRecordsFromDatabaseWithOptions Failed to read records from database with error: " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the ORM operation", "Error while reading records from DB"), e);
            }
            // Null is passed back as it is rather than replaced with an empty list, so callers
            // must allow for a null result.
            if (ormResponse == null)
            {
                KSSyncLogger.Instance.LogTrace("readRecordsFromDatabaseWithOptions No records returned... either there are no records in local database for Object or some error occurred");
                ormResponse = null;
            }
            KSSyncLogger.Instance.LogInfo("[Performance] Fetching records Succeeded");
            return ormResponse;
        }

        /// <summary>
        /// Returns the affected row count from the update ORM manager. The unboxing cast needs the
        /// manager to return an int, and any other type is wrapped as CRUDGenericError.
        /// </summary>
        public int UpdateRecordsInDatabase(KSSDKObjectRecord record, Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace(" updateRecordsInDatabase Start.");
            KSSyncLogger.Instance.LogDebug("updateRecordsInDatabase Updating records for object " + Name + " with options " + options);
            var s = DateTime.UtcNow.Millisecond;
            var affectedRows = 0;
            try
            {
                KSBaseORMManager updateRecordsORM = KSORMManagerFactory.GetORMManager(KSSDKObjectRecordAction.update);
                if (options == null)
                {
                    options = new Dictionary<string, object>();
                }
                CommonUtility.DictionaryUtility.AddOrUpdateDictionary(options, "metadata", this.Metadata);
                affectedRows = (int)updateRecordsORM.Perform(record, options);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("updateRecordsInDatabase Failed to update records in database with error: " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("updateRecordsInDatabase Failed to update records in database with error: " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the ORM operation", "Error while updating records"), e);
            }
            KSSyncLogger.Instance.LogInfo("[Performance] Updating records Succeeded", CommonUtility.PerformanceUtils.GetElapsedTimeSince((ulong)s));
            return affectedRows;
        }

        /// <summary>
        /// Builds the download packet. It may hold "requestHeader" (only when a version exists),
        /// plus "url", "queryParams" and "requestBody". For batch 1 the body comes from the stored
        /// delta context. For later batches it is the string under "bc" in the context, and without
        /// "downloadBatchNumber" the body stays empty. Every failure, including the missing-"bc"
        /// error raised here, reaches the caller wrapped as SyncGenericError.
        /// </summary>
        Dictionary<string, object> IDownloadableObject.CreateDownloadRequest(Dictionary<string, object> context)
        {
            KSSyncLogger.Instance.LogTrace("Creating download request for object " + Name);
            try
            {

                Dictionary<string, object> syncOptions;
                string filter;
                if (CommonUtility.DictionaryUtility.TryGetValue(context, "syncOptions", out syncOptions)
                    && CommonUtility.DictionaryUtility.TryGetValue(syncOptions, "filter", out filter))
                {
                    KSSyncLogger.Instance.LogInfo("Setting filter " + filter);
                    // The filter is stored on the instance before the query parameters and delta
                    // context are built, because both read Filter. It stays set until
                    // ClearObjectsToPersist.
                    this.Filter = filter;
                }
                Dictionary<string, string> queryParams = BuildDownloadRequestQueryParams(context);
                var bodyParam = string.Empty;
                //First download batch request. 
                Int32 downloadBatchNumber;
                if (CommonUtility.DictionaryUtility.TryGetValue(context, "downloadBatchNumber", out downloadBatchNumber)) {
                    // Batch numbers of 1 or less take the else branch and build the body from the
                    // delta context saved for this object and filter.
                    if (downloadBatchNumber > 1) {
                        if (!CommonUtility.DictionaryUtility.TryGetValue(context, "bc", out bodyParam)) {
                            throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataDownloadContextEmptyForObject, "OfflineObjectsError", string.Format("{0}: {1}", "No delta context found while creating download request for the given object service",  (this as ICommonCapabilities).FullyQualifiedName));
                        }
                    }
                    else {
                        List<Dictionary<string, object>> deltaContextList = GetDeltaContext();
                        bodyParam = (this as IDownloadableObject).BuildDownloadRequestBodyParam(deltaContextList);
                    }
                }

                // This throws when Metadata is null, and that error is wrapped by the catch below.
                string version = (this as ICommonCapabilities).Version;
                var requestPacket = new Dictionary<string, object>();

                if (version != null)
                {
                    Dictionary<string, string> header = new Dictionary<string, string>();
                    header.Add("X-Mivetia-API-Version", version);
                    requestPacket.Add("requestHeader", header);
                }

                requestPacket.Add("url", (this as ICommonCapabilities).EndPointURLString);
                requestPacket.Add("queryParams", queryParams);
                requestPacket.Add("requestBody", bodyParam);
                return requestPacket;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Error in building download request " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error has occurred in the sync layer", "Error in building download request " + e.Message), e);
            }
        }

        /// <summary>
        /// Builds the delta-context JSON body. An entry with objectname "ns.Order" and deltacontext
        /// "abc" becomes {"delta_context":{"objs":{"ns.Order":{"delta":"abc"}}}}. Entries without
        /// an objectname are skipped, and entries without a deltacontext give an empty object. A
        /// null or empty list gives an empty body.
        /// </summary>
        string IDownloadableObject.BuildDownloadRequestBodyParam(List<Dictionary<string, object>> deltaContextList)
        {
            string body = string.Empty;
            if (deltaContextList != null && deltaContextList.Count > 0)
            {
                var jsonObjectDeltaContext = new Dictionary<string, Dictionary<string, string>>();
                for (int i=0; i<deltaContextList.Count; i++)
                {
                    var contextForObject = new Dictionary<string, string>();
                    string deltaContext;
                    if (CommonUtility.DictionaryUtility.TryGetValue(deltaContextList[i], "deltacontext", out deltaContext))
                    {
                        contextForObject.Add("delta", deltaContext);
                    }
                    string objectname;
                    if (CommonUtility.DictionaryUtility.TryGetValue(deltaContextList[i], "objectname", out objectname))
                    {
                        // Dictionary.Add throws on a repeated object name, so each name may appear
                        // only once in the list.
                        jsonObjectDeltaContext.Add(objectname, contextForObject);
                    }
                }

                var delta = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                delta.Add("objs", jsonObjectDeltaContext);
                var deltaContextWrapper = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>() { { "delta_context", (delta) } };
                body = JsonConvert.SerializeObject(deltaContextWrapper, JsonFormatting.FormatSettings);
            }
            return body;
        }

        /// <summary>
        /// Only the first delta-context entry parsed from the response is used, and only when its
        /// objectname matches this object's fully qualified name, ignoring case. It is saved
        /// together with the current Filter, so this must run before ClearObjectsToPersist empties
        /// Filter. Otherwise the context would be stored under a different filter than the one used
        /// to request it.
        /// </summary>
        void IDownloadableObject.PersistDeltaContext(KSSyncContext syncContext)
        {
            List<Dictionary<string, object>> deltaContextsFromResponse = null;
            try
            {
                deltaContextsFromResponse = KSDeltaContextUtils.ParseResponseContextIntoListForObjects(syncContext);
                // A null or empty parse result saves nothing and logs nothing.
                if (deltaContextsFromResponse != null && deltaContextsFromResponse.Count > 0)
                {
                    string objectname;
                    if (CommonUtility.DictionaryUtility.TryGetValue(deltaContextsFromResponse[0], "objectname", out objectname))
                    {
                        if (objectname.Equals((this as ICommonCapabilities).FullyQualifiedName, StringComparison.OrdinalIgnoreCase))
                        {
                            string deltacontext;
                            if (CommonUtility.DictionaryUtility.TryGetValue(deltaContextsFromResponse[0], "deltacontext", out deltacontext))
                            {
                                KSDeltaContextUtils.SetDeltaContextsForObjectNames(new List<Dictionary<string, object>>() { PrepareDeltaContextSetForObject(deltacontext) });
                                KSSyncLogger.Instance.LogDebug("Delta Context is persisted for object " + Name);
                            }
                        }
                        else
                        {
                            KSSyncLogger.Instance.LogWarning("No delta context from the server for object " + Name + " to persist");
                        }
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogWarning("No delta context from the server for object " + Name + " to persist");
                    }
                }
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Error in persisting delta context " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Error in persisting delta context " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error has occurred in the sync layer", "Error in persisting delta context " + e.Message), e);
            }
        }

        /// <summary>
        /// Deserializes the response into a download-response object and converts it to a
        /// dictionary, using the object name and service name. The "dataObjects" entry becomes the
        /// set of objects that PersistDownloadChangesWithDeltaContext commits later. A null
        /// response leaves the returned dictionary null.
        /// </summary>
        Dictionary<string, object> IDownloadableObject.ParseDownloadResponse(string response, KSSyncBatch downloadStats)
        {
            Dictionary<string, object> responseDictionary = null;
            if (response != null)
            {
                 responseDictionary = KSRequestResponseUtils.ResponseObjectsDictionaryFromDownloadResponseObj(
                    JsonConvert.DeserializeObject<KSObjectDownloadResponse>(response, JsonFormatting.FormatSettings), Name, (this as ICommonCapabilities).ObjectServiceName,downloadStats);
            }

            object dataObjects;
            if (CommonUtility.DictionaryUtility.TryGetValue<String,object>(responseDictionary, "dataObjects", out dataObjects))
            {
                // The "as" cast leaves the field null when the entry is not a list of KSSDKObject,
                // and then nothing is committed for this download.
                SdkObjectsForUploadAndDownload = dataObjects as List<KSSDKObject>;
            }

            return responseDictionary;
        }

        /// <summary>
        /// Builds the upload packet from a factory-chosen request builder. Only on the first batch
        /// is the no-changes case checked: the packet then holds just "areThereChangesToUpload" set
        /// to false. Later batches always build the full packet with the URL, the method-override
        /// and version headers, the builder's JSON body and the query parameters.
        /// </summary>
        Dictionary<string, object> IUploadableObject.CreateUploadRequest(KSSyncBatch uploadStats, KSUploadBatchParams uploadBatchParams, Dictionary<string, object> context)
        {
            var jsonObject = new Dictionary<string, object>(8);
            var uploadBuilder = KSUploadRequestBuilderFactory.GetUploadRequestFactory(this, uploadStats, uploadBatchParams);
            if (uploadBatchParams.UploadBatchNumber == 1 && !uploadBuilder.AreThereRecordsToUpload())
            {
                jsonObject.Add("areThereChangesToUpload", false);
                KSSyncLogger.Instance.LogInfo("No pending changes found to upload in object: " + ((ICommonCapabilities)this).FullyQualifiedName);
                return jsonObject;
            }
            // This reads Metadata.EndpointURL directly, the same value EndPointURLString returns.
            jsonObject.Add("url", Metadata.EndpointURL);
            var requestHeader = new Dictionary<string, string>(4);
            requestHeader.Add("X-Http-Method-Override", "UPLOAD");
            string version = (this as ICommonCapabilities).Version;
            if (version != null) {
                requestHeader.Add("X-Mivetia-API-Version", version);
            }
            jsonObject.Add("requestHeader", requestHeader);
            jsonObject.Add("requestBody", uploadBuilder.GetUploadRequestJson());
            jsonObject.Add("queryParams", BuildUploadQueryParams(context));
            jsonObject.Add("areThereChangesToUpload", true);

            return jsonObject;
        }

        /// <summary>
        /// The pending changes come from the database helper, for this single object and the
        /// current batch settings.
        /// </summary>
        List<KSSDKObject> IUploadableObject.ObjectsToUpload(KSSyncBatch uploadStats, KSUploadBatchParams uploadBatchParams)
        {
            return KSSyncDatabaseHelper.GetDeltaChangesToUpload(new List<KSSDKObject>() { this }, uploadBatchParams);
        }

        /// <summary>
        /// Only the first returned object is used. Its records replace this object's records, and
        /// its primary-key set is merged into this one.
        /// </summary>
        void IUploadableObject.OnObjectsUpload(List<KSSDKObject> objects, KSUploadResponseMetadata responseMetadata)
        {
            if(objects!=null && objects.Count>0){
                PopulateCurrentSDKObject(objects[0]);
            } 
        }

        Dictionary<string, object> IUploadableObject.ParseUploadResponse(string response)
        {
            return KSRequestResponseUtils.UploadResponseObjectsDictionaryFromJSONString(response);
        }

      

        /// <summary>
        /// Reads the primary-key columns of every row in the history table named fully qualified
        /// name + "_" + the enum name, for example "ns.Order_History". Each result row holds only
        /// key values. Only database errors raised while building the statement are wrapped here;
        /// errors raised during execution come straight from the helper.
        /// </summary>
        public List<Dictionary<String, Object>> GetPendingRecordsForUpload(Dictionary<string, object> options)
        {
            var historyTableName = (this as ICommonCapabilities).FullyQualifiedName +
                "_" + KSTableType.History;
            KSPrimaryKey primaryKeys = Metadata.PrimaryKey;
            PreparedStatement statement = null;
            try
            {
                statement = PreparedStatementBuilderFactory.
                    GetPreparedStatementForTableName(historyTableName, PreparedStatementBuilderType.Read)
                   .AddProjectionColumns(primaryKeys.KeyNames)
                   .Build();
            }
            catch (DatabaseException e)
            {
                KSSyncLogger.Instance.LogError(typeof(KSSDKObject).Name + " :" + nameof(this.GetPendingRecordsForUpload),
                                      "Pending records for upload error: " + e.Message);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncObjectServicePendingRecordsError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occured while trying to fetch upload pending records", e.Message), e);
            }
            
            return KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(statement);
        }

        public bool CancelSync()
        {
            // The sync engine decides whether a running session for this object is cancelled, and
            // its result is returned as is.
            return KSSyncEngine.Instance.CancelSyncSessionForObject(this);
        }

        /// <summary>
        /// Checks the mode and options, then hands the session to the sync engine. A
        /// KSOfflineObjectsException from any of these steps is reported through completionCallback
        /// with status -1 instead of being thrown. Other exception types propagate to the caller.
        /// </summary>
        public void StartSync(Dictionary<string, object> options,
                               KSCompletionCallback completionCallback,
                               KSSyncProgressCallback syncProgressCallback)
        {
            try
            {
                AssertMode(this.Mode);
                this.ValidateOptions(options);

                KSSyncLogger.Instance.LogInfo("Starting sync operation for object: " + Name);
                KSSyncEngine.Instance.StartSyncSessionForObject(options, this, completionCallback, syncProgressCallback);
            }
            catch(KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Sync failed with error: " + e);
                KSSyncLogger.Instance.LogError("Stack trace: " + e.StackTrace);
                Dictionary<string, object> result = new Dictionary<string, object>();
                result.Add("status", -1);
                completionCallback.OnCompletion(result, e);
            }
        }

        /// <summary>
        /// Rolls back local changes for the given keys in one transaction, then drops this object's
        /// entry from the upload cache. Returns true whenever no exception is raised, including
        /// when the key check rejects the options and no statements run.
        /// </summary>
        internal bool Rollback(Dictionary<string, object> primaryKeyValueMap)
        {
            KSSyncLogger.Instance.LogInfo("Rollback on object " + Name + " Start ");
            try
            {
                Dictionary<string, object> rollbackOptions = new Dictionary<string, object>();
                CommonUtility.DictionaryUtility.AddOrUpdateDictionary(rollbackOptions, "metadata", this.Metadata);
                // An empty or null map adds no "primaryKeys" entry, and the validity check then
                // decides whether the rollback runs.
                if (CommonUtility.DictionaryUtility.IsNonEmptyDictionary(primaryKeyValueMap))
                {
                    rollbackOptions.Add("primaryKeys", primaryKeyValueMap);
                }
                if (KSOptionsHelper.ArePrimaryKeysValid(rollbackOptions))
                {
                    KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(KSSyncDatabaseHelper.BuildPreparedStatementsForRollbackForObject(this, primaryKeyValueMap));
                    // The cache entry is removed only after the transaction has run without
                    // throwing.
                    KSUploadCacheManager.Instance.Remove((this as ICommonCapabilities).FullyQualifiedName);
                }
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogInfo("Rollback on object " + Name + " failed with error " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogInfo("Rollback on object " + Name + " failed with error " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericRollbackError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred while trying to perform rollback", Name) , e);
            }
            KSSyncLogger.Instance.LogInfo("Rollback on object " + Name + " is Successful ");
            return true;
        }

// ISyncableObject methods

        bool ISyncableObject.AreThereAnyListenersForSyncProgressEvents()
        {
            return (syncProgressEventListener != null);
        }

        /// <summary>
        /// A mode error is logged and turned into false here instead of being thrown.
        /// </summary>
        bool ISyncableObject.IsSyncPermittedNow()
        {
            try
            {
                AssertMode(this.Mode);
                return true;
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Only the first subscriber is kept. A later call returns false and leaves the existing
        /// listener in place until UnsubscribeForSyncProgressEvents clears it.
        /// </summary>
        bool ISyncableObject.SubscribeForSyncProgressEvents(ISyncProgressEventListener listener)
        {
            if (syncProgressEventListener == null)
            {
                syncProgressEventListener = listener;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Listeners are appended under a lock on the list itself. The same listener can be added
        /// more than once, and the result is always true.
        /// </summary>
        bool ISyncableObject.SubscribeForSyncSessionUpdates(ISyncListener listener)
        {
            bool result = false;
            lock (SyncListeners) {
                SyncListeners.AddLast(listener);
                result = true;
            }
            return result;
        }

        void ISyncableObject.SyncProgressEventNotification(ISyncableObject syncObject,
                                                  KSSyncSessionPhase syncPhase,
                                                  KSSyncSessionState state,  Dictionary<string, object> context)
        {
            // The single progress listener is passed to the shared helper, and it may be null when
            // nobody has subscribed.
            KSSyncUtils.SendSyncProgressEventNotification(syncObject, syncProgressEventListener, syncPhase, state, context);
        }

        bool ISyncableObject.UnsubscribeAllSyncSessionUpdates()
        {
            lock (SyncListeners) {
                SyncListeners.Clear();
                return true;
            }
        }

        bool ISyncableObject.UnsubscribeForSyncProgressEvents()
        {
            syncProgressEventListener = null;
            return true;
        }

        /// <summary>
        /// LinkedList.Remove drops only the first occurrence. The result is true even when the
        /// listener was not subscribed.
        /// </summary>
        bool ISyncableObject.UnsubscribeForSyncSessionUpdates(ISyncListener listener)
        {
            bool result = false;
            lock (SyncListeners) {
                SyncListeners.Remove(listener);
                result = true;
            }
            return result;
        }

// IPersistableObject methods

        void IPersistableObject.PersistDownloadChangesWithDeltaContext(KSSyncContext syncContext)
        {
            // Commit the response for all the objects that took part in sync.
            KSSyncDatabaseHelper.PersistChangesOfObjectsAndDeltaContext(SdkObjectsForUploadAndDownload);
            (this as IDownloadableObject).PersistDeltaContext(syncContext);
        }

        /// <summary>
        /// Resets per-session state: the filter, the downloaded objects, every action list and the
        /// records. The action lists are swapped for new empty lists rather than emptied record by
        /// record, so records that were classified keep their ParentObject.
        /// </summary>
        void IPersistableObject.ClearObjectsToPersist()
        {
            Filter = string.Empty;
            SdkObjectsForUploadAndDownload = null;
            CommonUtility.DictionaryUtility.AddOrUpdateDictionary(ClassifiedRecordsWithAction, KSSDKObjectRecordAction.create, new List<KSSDKObjectRecord>());
            CommonUtility.DictionaryUtility.AddOrUpdateDictionary(ClassifiedRecordsWithAction, KSSDKObjectRecordAction.delete, new List<KSSDKObjectRecord>());
            CommonUtility.DictionaryUtility.AddOrUpdateDictionary(ClassifiedRecordsWithAction, KSSDKObjectRecordAction.partialupdate, new List<KSSDKObjectRecord>());
            CommonUtility.DictionaryUtility.AddOrUpdateDictionary(ClassifiedRecordsWithAction, KSSDKObjectRecordAction.update, new List<KSSDKObjectRecord>());
            CommonUtility.DictionaryUtility.AddOrUpdateDictionary(ClassifiedRecordsWithAction, KSSDKObjectRecordAction.read, new List<KSSDKObjectRecord>());
            Records.Clear();
        }

        void IPersistableObject.PersistUpdatesFromUploadResponse()
        {
            // This persists exactly this instance, as defined by ObjectsToPersist.
            KSSyncDatabaseHelper.PersistUploadResponseForObjects((this as IPersistableObject).ObjectsToPersist);
        }


        //////////////// Utility methods for the above methods

        private static void AssertMode(KSSDKObjectMode mode)
        {
            // Any mode other than Offline blocks a sync with InternalInvalidSyncMode. StartSync
            // and IsSyncPermittedNow both check this first.
            if (KSSDKObjectMode.Offline != mode)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalInvalidSyncMode, "OfflineObjectsError", "Sync Mode error");
            }
        }

        /// <summary>
        /// The checks run in order: filter, then query-parameter parsing, then sync config policy.
        /// SDK exceptions are rethrown with their stack intact, and any other exception becomes
        /// CRUDInvalidOptions.
        /// </summary>
        private void ValidateOptions(Dictionary<string, object> options)
        {
            try
            {
                ValidateFilter(options);
                ValidateQueryParamsOptions(options);
                KSOptionsHelper.ValidateSyncConfigPolicy(options);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Invalid options. Error: " + e);
                throw;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Invalid options. Error: " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDInvalidOptions, "OfflineObjectsError", string.Format("{0}: {1}", "Supplied options are invalid, common causes are incorrect property name or value or data types" ,e.InnerException?.ToString()), e);
            }
        }
        private void ValidateQueryParamsOptions(Dictionary<string,object> options)
        {
            try
            {
                // The parse result is discarded, and a failure is only logged, so this step does
                // not stop a sync.
                KSOptionsParser.ToObject<SyncOptions>(options);
            }
            catch(Exception e)
            {
                KSSyncLogger.Instance.LogError("Option Parsing Failed " + e.Message);
            }
        }

        /// <summary>
        /// The check applies only when a "filter" key exists. Its value must be a non-blank string,
        /// and a null value fails the type check first with the "not of type string" message.
        /// </summary>
        private void ValidateFilter(Dictionary<string, object> options)
        {
            if (options != null && options.ContainsKey("filter"))
            {
                object objFilter = options["filter"];
                if (!(objFilter is string))
                {
                    KSSyncLogger.Instance.LogError("Filters sent are not of type string.");
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidFilters, "OfflineObjectsError", string.Format("{0}: {1}", "Filters applied to the current sync operation are invalid", "Filters sent are not of type string."));
                }

                if (string.IsNullOrWhiteSpace(objFilter as string))
                {
                    KSSyncLogger.Instance.LogError("Filters sent are null/empty.");
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidFilters, "OfflineObjectsError", string.Format("{0}: {1}", "Filters applied to the current sync operation are invalid", "Filters sent are null/empty."));
                }
            }
        }

        /// <summary>
        /// The current records are unclassified and removed before the other object's records are
        /// added and classified under this object. Primary keys are merged in, not replaced.
        /// </summary>
        private void PopulateCurrentSDKObject(KSSDKObject sdkObject)
        {
            if(sdkObject!=null){
                 this.RemoveAllRecords();
                this.AddRecords(sdkObject.Records);
                foreach (var pk in sdkObject.SetOfPrimaryKeyValuePairs) {
                    this.SetOfPrimaryKeyValuePairs.Add(pk);
                }
            }
        }

        /// <summary>
        /// With Filter "Amount gt 10" and downloadBatchSize 500, the result is {"$filter":"Amount
        /// gt 10","$batchsize":"500"}. Caller "downloadRequestQueryParams" are then merged in with
        /// values turned to strings, where null stays null. Finally "$expand", derived from the
        /// metadata operations, is added when it is non-blank.
        /// </summary>
        private Dictionary<string, string> BuildDownloadRequestQueryParams(Dictionary<string, object> context)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>();

            //build filter
            if (!String.IsNullOrWhiteSpace(Filter))
            {
                queryParams.Add("$filter", Filter);
            }

            Dictionary<string, object> syncOptions;
            if (CommonUtility.DictionaryUtility.TryGetValue(context, "syncOptions", out syncOptions))
            {
                Int32 batchSize;
                if (CommonUtility.DictionaryUtility.TryGetValue(syncOptions, "downloadBatchSize", out batchSize))
                {
                    KSSyncLogger.Instance.LogInfo("Setting batch size " + batchSize);
                    queryParams.Add("$batchsize", batchSize.ToString());
                }

                Dictionary<string, object> downloadRequestQueryParams;
                if (CommonUtility.DictionaryUtility.TryGetValue(syncOptions, "downloadRequestQueryParams", out downloadRequestQueryParams))
                {
                    Dictionary<string, string> downloadRequestQueryParamsModified = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, object> queryparam in downloadRequestQueryParams)
                    {
                        // Values are turned into strings with ToString, so for example an int 20
                        // becomes "20".
                        downloadRequestQueryParamsModified.Add(queryparam.Key, queryparam.Value == null ? null : queryparam.Value.ToString());
                    }
                    CommonUtility.DictionaryUtility.MergeDictionary(queryParams, downloadRequestQueryParamsModified);
                }
            }
            
            string dollarExpand = KSCommonUtils.GetDollarExpandValueFromObjectOperations(Metadata.Operations);
            if (!string.IsNullOrWhiteSpace(dollarExpand))
            {
                queryParams.Add("$expand", dollarExpand);
            }

            return queryParams;
        }

        /// <summary>
        /// Looks up the stored delta context by fully qualified name and current Filter. The same
        /// object synced under another filter has a separate context.
        /// </summary>
        private List<Dictionary<string, object>> GetDeltaContext()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("objectname", (this as ICommonCapabilities).FullyQualifiedName);
            dict.Add("filter", Filter);
            List<Dictionary<string, object>> deltaContext = null;
            try
            {
                deltaContext = KSDeltaContextUtils.GetDeltaContextForGivenObjectNamesAndFilters(new List<Dictionary<string, string>>() { dict });
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Error in fetching delta context " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Error in fetching delta context " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error has occurred in the sync layer", "Error in fetching delta context " + e.Message), e);
            }
            return deltaContext;
        }

        private Dictionary<string,object> PrepareDeltaContextSetForObject(string deltaContext)
        {
            // The entry is keyed by the same name and filter that GetDeltaContext searches by, so
            // the next download finds it.
            Dictionary<string, object> currentDeltaContextForObject = new Dictionary<string, object>() { { "objectname", ((ICommonCapabilities)this).FullyQualifiedName }, { "deltacontext", deltaContext }, { "filter", Filter } };
            return currentDeltaContextForObject;
        }
// Add or remove records

        internal void AddRecord(KSSDKObjectRecord record)
        {
            // A null record is ignored. Otherwise the record joins Records and its action list,
            // with this object as its parent.
            if (record != null)
            {
                Records.Add(record);
                ClassifyRecordAndUpdateWithParent(record, this); 
            }
        }

        internal void AddRecords(List<KSSDKObjectRecord> records)
        {
            if (records != null)
            {
                // The same record objects are shared with the caller's list. Each one is appended
                // and classified under this object.
                Records.AddRange(records);
                ClassifyRecordsAndUpdateWithParent(records,this);
            }
        }
        private void ClassifyRecordsAndUpdateWithParent(List<KSSDKObjectRecord> records, KSSDKObject parent)
        {
            foreach (var record in records)
            {
                ClassifyRecordAndUpdateWithParent(record, parent);
            }
        }
        /// <summary>
        /// Upload query parameters come only from "uploadRequestQueryParams" in the sync options,
        /// with values turned to strings. No filter or batch size is added.
        /// </summary>
        private Dictionary<string, string> BuildUploadQueryParams(Dictionary<string, object> context)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>();
            Dictionary<string, object> syncOptions;
            if (CommonUtility.DictionaryUtility.TryGetValue(context, "syncOptions", out syncOptions))
            {
                Dictionary<string, object> uploadRequestQueryParams;
                if (CommonUtility.DictionaryUtility.TryGetValue(syncOptions, "uploadRequestQueryParams", out uploadRequestQueryParams))
                {
                    foreach (KeyValuePair<string, object> queryparam in uploadRequestQueryParams)
                    {
                        queryParams.Add(queryparam.Key, queryparam.Value == null ? null : queryparam.Value.ToString());
                    }
                }
            }
            return queryParams;
        }

        /// <summary>
        /// With fully qualified name "ns.Order", the main table is "[ns.Order]" and the History
        /// type gives "[ns.Order_HISTORY]". The square brackets let the name be used as one
        /// identifier even though it contains a dot.
        /// </summary>
        public string GetTableNameForTableType(KSTableType tableType)
        {
            KSSyncLogger.Instance.LogDebug("Getting table name for object " + Name + " with table type " + tableType);
            string tableName = ((ICommonCapabilities)this).FullyQualifiedName;
            if (tableType != KSTableType.Main)
            {
                tableName = tableName + "_" + tableType.ToString().ToUpper();
            }
            KSSyncLogger.Instance.LogDebug("fully qualified tablename " + tableName);
            return "[" + tableName + "]";
        }

        /// <summary>
        /// Options must be non-null and must not already hold "metadata", because Add throws
        /// otherwise. Statements are built and run only when validation is skipped or the primary
        /// keys are valid. The method returns true in every case that does not throw.
        /// </summary>
        public bool MarkForUploadInDatabase(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogInfo("markForUpload records for object " + this.Name + " with options " + options);
            var statementsToExecute = new List<PreparedStatement>();
            options.Add("metadata", this.Metadata);
            if (KSOptionsHelper.SkipValidation(options) || KSOptionsHelper.ArePrimaryKeysSentInOptionsValid(options))
            {
                statementsToExecute.AddRange(KSMarkForUploadUtils.GetPreparedStatementToMarkForUpload(options, KSTableType.History));
                KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(statementsToExecute);
            }
            KSSyncLogger.Instance.LogInfo("markForUpload on object " + Name + " is successful");
            return true;
        }

        /// <summary>
        /// Selects the deferred records through the mark-for-upload statement builder, giving it
        /// this object's metadata and primary-key names. A null result is logged and returned as
        /// null.
        /// </summary>
        public List<Dictionary<string, object>> GetDeferredRecordsFromDatabase()
        {
            KSSyncLogger.Instance.LogTrace("Start");
            KSSyncLogger.Instance.LogDebug("Reading records from db");
            var s = DateTime.Now.Ticks;
            List<Dictionary<string, object>> ormResponse = null;
            try
            {
                ormResponse = KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(
                    KSMarkForUploadUtils.GetSelectPreparedStatementForDeferredRecords(
                        new Dictionary<string, object> { { "metadata", this.Metadata } }, this.Metadata.PrimaryKey.KeyNames)
                    );
                if (ormResponse != null)
                {
                    KSSyncLogger.Instance.LogInfo("Number of records fetched: " + ormResponse.Count);
                }
                else
                {
                    KSSyncLogger.Instance.LogInfo("No records returned... either there are no records in local database for Object or some error occurred");
                }
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Failed to read records from database with error: " + e);
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Failed to read records from database with error: " + e);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, "OfflineObjectsError", string.Format("{0}: {1}", "An error occurred in the ORM operation", "Error while reading records from DB"), e);
            }
            KSSyncLogger.Instance.LogPerf("Fetching records Succeeded", CommonUtility.PerformanceUtils.GetElapsedTimeSince((ulong)s));
            return ormResponse;
        }

        /***
         * This method will remove data from DB on which this object operates.
         */
        internal bool ClearData(Dictionary<string, object> options)
        {
            // With non-empty options, the given primary key must exist in the main or original
            // table, or CRUDRecordNotFoundInMainOrOriginalTable is thrown. The clear statements
            // then run in one transaction with the options as given. With null or empty options,
            // VACUUM follows.
            KSSyncLogger.Instance.LogInfo("ClearData on Object : " + Name + " Start");
            //validate options
            if (CommonUtility.DictionaryUtility.IsNonEmptyDictionary(options))
            {
                // Add throws when the caller already put a "metadata" key in options.
                options.Add("metadata", this.Metadata);
                if (KSOptionsHelper.ArePrimaryKeysSentInOptionsValid(options))
                {
                    Dictionary<string, object> primaryKeyValueMap;
                    // The lookup result is not checked, so the map is whatever the "primaryKeys"
                    // entry holds after validation has passed.
                    CommonUtility.DictionaryUtility.TryGetValue(options, "primaryKeys", out primaryKeyValueMap);

                    Dictionary<String, Object> recordMain = KSSyncDatabaseHelper.GetRecordByPK(primaryKeyValueMap, this.Metadata, KSTableType.Main);
                    //check if primary key exists in db
                    if (recordMain == null && KSSyncDatabaseHelper.GetRecordByPK(primaryKeyValueMap, this.Metadata, KSTableType.Original) == null)
                    {
                        KSSyncLogger.Instance.LogWarning("Error in fetching record from main or original table!");
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.CRUDRecordNotFoundInMainOrOriginalTable, "OfflineObjectsError", "No records found for given primary key values.");
                    }
                }
            }
	   KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(BuildPreparedStatementsToClearData(options));
            if (!CommonUtility.DictionaryUtility.IsNonEmptyDictionary(options))
            {
                try
                {
                    // VACUUM compacts the database after a clear with no options. If it fails, a
                    // warning is logged and the clear still reports success.
                    KSSyncDatabaseHelper.ExecuteQuery("VACUUM;");
                    KSSyncLogger.Instance.LogInfo("ClearData successfully executed vacuum command in DB.");
                }
                catch (KSOfflineObjectsException ex)
                {
                    KSSyncLogger.Instance.LogWarning("Failed to execute vacuum command due to exception : " + ex.Message);
                }
            }
            KSSyncLogger.Instance.LogInfo("ClearData on Object : " + Name + " is successful.");
            return true;
        }

        private List<PreparedStatement> BuildPreparedStatementsToClearData(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data on object : " + (this as ICommonCapabilities).FullyQualifiedName);
            List<PreparedStatement> statements = new List<PreparedStatement>();
            // The empty list made above is replaced by the helper's statements, which are built
            // from the fully qualified name and the options.
            statements = KSSyncDatabaseHelper.BuildPreparedStatementsToClearDataInObject((this as ICommonCapabilities).FullyQualifiedName, options);
            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data in Object: " + Name + " is successful.");
            return statements;
        }

        /// <summary>
        /// Finds the Boolean attributes in the metadata and rewrites those columns in every record.
        /// A value equal to boxed 1L becomes true, and any other non-null value becomes false, so
        /// 0L, an int 1 and "1" all turn false. Null values stay null. Each record must contain
        /// every Boolean column as a key, because the indexer throws on a missing key.
        /// </summary>
        private List<Dictionary<string, object>> ConvertNumericValueToBoolForRecordsWithBooleanFieldsFromDB(List<Dictionary<string, object>> records)
        {
            //Get all Boolean Atrributes from Metadata
            var booleanColumns = new List<KSObjectAttribute>();
            foreach (KSObjectAttribute attribute in this.Metadata.Attributes.Values)
            {
                if (attribute.DataType.Equals(KSObjectAttributeDataType.Boolean))
                {
                    booleanColumns.Add(attribute);
                }
            }
            //Convert 1/0 to true/false for boolean columns found
            if (booleanColumns.Count > 0)
            {
                foreach (var booleanAttribute in booleanColumns)
                {
                    var booleanColumnName = booleanAttribute.Name;
                    foreach (var recordDictionary in records)
                    {
                        var recordValueObject = recordDictionary[booleanColumnName];
                        if (recordValueObject != null) {
                            // The records are changed in place, and the same list is returned.
                            recordDictionary[booleanColumnName] = recordValueObject.Equals(1L);
                        }
                    }
                }
            }
            return records;
        }

    }
}
