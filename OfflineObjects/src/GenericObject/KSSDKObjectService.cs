/*
 * Represents one object service in offline sync, built from the setup manager's metadata and
 * endpoint list. It builds the upload and download requests, parses their responses, writes the
 * results and per-object delta contexts to the database, and supports rollback and clearing local
 * data. Instances come only from GetInstanceByName, which caches one per name in a static map. The
 * constructor checks the name, sets Offline mode and loads the metadata, filling ObjectNames and
 * FullyQualifiedNamesForObjects in matching order. Two fields are shared between calls: the object
 * list, filled by OnObjectsUpload or ParseDownloadResponse and read by the persist methods, and
 * the filter, set from the download context and read when building request bodies and storing
 * delta contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Logger;

using OfflineObjects.MetadataParser.Constants;

using OfflineObjects.ObjectModel;
using OfflineObjects.Setup;
using OfflineObjects.Setup.Utils;
using OfflineObjects.Stats;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Utils;
using OfflineObjects.Interfaces.Capabilities;

using OfflineObjects.Interfaces.PayloadBuilders;

using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Engine;
using System.Collections;
using System.Collections.Specialized;
using SDKCommons.CommonUtility;
using OfflineObjects.SyncMFInterface;
using OfflineObjects.Utils.Factory;
using SDKCommons.Database;
using OfflineObjects.UploadCache;

namespace OfflineObjects.GenericObject
{
    /// <summary>
    /// Implements the sync, upload, download, persistence and capability interfaces, so the sync
    /// engine can drive a whole object service as one unit. The constructor is private, so callers
    /// must go through GetInstanceByName and share the cached instance.
    /// </summary>
    internal class KSSDKObjectService : ISyncableObject, IUploadableObject, ICommonCapabilities,
        IDownloadableObject, IPersistableObject, IOfflineCapabilities
    {
        /// <summary>
        /// Written only through the Mode setter under a lock. The shown code only ever sets
        /// Offline, and StartSync rejects any other value.
        /// </summary>
        private KSSDKObjectMode mode;
        /// <summary>
        /// Holds the objects from the most recent upload (OnObjectsUpload) or download
        /// (ParseDownloadResponse). The persist methods read whatever is stored here, so each
        /// persist step must follow its matching upload or parse step. ClearObjectsToPersist sets
        /// it back to null.
        /// </summary>
        private List<KSSDKObject> sdkObjectsForUploadAndDownload;
        /// <summary>
        /// Only one listener is kept; subscribing again replaces the previous one instead of adding
        /// a second.
        /// </summary>
        private ISyncProgressEventListener syncProgressEventListener;
        /// <summary>
        /// Maps unqualified object names to filter strings. It stays null until the Filter setter
        /// finds a filter in a context, and ClearObjectsToPersist resets it to an empty dictionary
        /// rather than null.
        /// </summary>
        private Dictionary<string, object> filter;

        public string Name { get; set; }
        #region CommonCapablitiesInterfaceExtensions

        /// <summary>
        /// Always reports the object-service level, which lets the engine treat this instance
        /// differently from a single-object sync.
        /// </summary>
        KSSyncLevel ICommonCapabilities.SyncLevel
        {
            get { return KSSyncLevel.ObjectService; }
        }

        string ICommonCapabilities.EndPointURLString
        {
            // Uses the dictionary indexer directly, so a service name or URL entry missing from
            // the setup list makes this throw KeyNotFoundException instead of returning null.
            get { return KSSetupManager.Instance.ObjectServiceListContext[Name][KSConstants.Url]; }
        }

        string ICommonCapabilities.FullyQualifiedName
        {
            get { return Name; }
        }

        string ICommonCapabilities.ObjectServiceName
        {
            get { return Name; }

            // The name is fixed at construction, because the metadata, object lists and cache
            // entries are all keyed by it.
            set { throw new NotSupportedException(); }
        }

        string ICommonCapabilities.Version
        {
            // Returns the stored version when the service is listed and otherwise throws, never
            // returning null for a missing service. The null checks at the call sites therefore
            // only matter when the stored value itself is null.
            get
            {
                Dictionary<string, Dictionary<string, string>> objectServices = KSSetupManager.Instance.ObjectServiceListContext;
                if (objectServices != null && objectServices.ContainsKey(Name))
                {
                    return (objectServices[Name])[KSConstants.Version];
                }

                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.SyncObjectEndPointVersionIsNull,
                    KSSyncErrorDomains.OfflineObjects,
                    string.Format("{0}: {1}",
                                  KSSyncErrorMessages.SyncObjectEndpointVersionIsNull, Name));
            }
        }

        #endregion
        /// <summary>
        /// Setting this expects the whole sync context, not the filter itself; the filter is taken
        /// from two levels down, under SyncOptions and then Filter.
        /// </summary>
        public Dictionary<string, object> Filter
        {
            get { return filter; }
            set
            {
                // The value must not be null, since ContainsKey is called on it. A context with no
                // SyncOptions entry leaves the previous filter in place, which is how an earlier
                // filter survives a context that carries no options.
                if (!value.ContainsKey(KSConstants.SyncOptions))
                {
                    return;
                }
                KSSyncLogger.Instance.LogInfo("Setting filter ");
                // Both lookups must succeed before the filter changes. If the Filter entry exists
                // but is not a Dictionary<string, object>, the "as" cast stores null in the field.
                if (DictionaryUtility.TryGetValue(value,KSConstants.SyncOptions, out object syncOptions) &&
                   DictionaryUtility.TryGetValue(syncOptions as Dictionary<string, object>, KSConstants.Filter, out object filterValue))
                {
                    Dictionary<string, object> filter = filterValue as Dictionary<string, object>;
                    KSSyncLogger.Instance.LogDebug(KSSdkLogMessages.SettingFilterMessage + filter);
                    this.filter = filter;
                    
                }
               
            }
        }

        /// <summary>
        /// Throws before any state is set when the name is null, empty or whitespace, so a failed
        /// construction leaves nothing behind and nothing is added to the map.
        /// </summary>
        private KSSDKObjectService(string objectServiceName)
        {
            if (string.IsNullOrWhiteSpace(objectServiceName))
            {
                KSSyncLogger.Instance.LogError("ObjectService name is null or empty");
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.MetadataSdkObjectServiceSyncNameNilOrEmpty,
                    KSSyncErrorDomains.OfflineObjects,                    
                    KSSyncErrorMessages.MetadataSdkObjectServiceSyncNameNilOrEmpty);
            }
            // Name must be assigned before Initialize, because Initialize looks up metadata
            // through FullyQualifiedName, which returns Name.
            Name = objectServiceName;
            Mode = KSSDKObjectMode.Offline;
            Initialize();
        }

        public KSOperationType OperationType { get; set; }

        /// <summary>
        /// Contains unqualified object names.
        /// </summary>
        public List<string> ObjectNames { get; private set; }

        /// <summary>
        /// Not cached: each read queries the database again through GetDeltaContext, using whatever
        /// Filter holds at that moment.
        /// </summary>
        public List<Dictionary<string, object>> DeltaContext
        {
            get { return GetDeltaContext(); }
        }

        public KSRootMetadataObject Metadata { get; private set; }

        internal KSSDKObjectMode Mode
        {
            get { return mode; }
            // The lock is on the instance itself; the getter reads without locking.
            private set
            {
                lock (this)
                {
                    mode = value;
                }
            }
        }
        /// <summary>
        /// Contains fully qualified names of the objects .
        /// </summary>
        public List<string> FullyQualifiedNamesForObjects { get; private set; }

        public KSSyncMetaInfo MetaInfo { get; private set; }

      
        /// <summary>
        /// Returns the shared list itself, not a copy, so it is null after ClearObjectsToPersist
        /// and before any upload or download has filled it.
        /// </summary>
        public List<KSSDKObject> ObjectsToPersist
        {
            get { return sdkObjectsForUploadAndDownload; }
        }

        #region IUploadableObject

        /// <summary>
        /// Resets both per-session values, so a later download request reads a fresh filter and
        /// persist calls see no leftover objects.
        /// </summary>
        public void ClearObjectsToPersist()
        {
            filter = new Dictionary<string, object>();
            sdkObjectsForUploadAndDownload = null;
        }
        /// <summary>
        /// Returns either a dictionary holding only AreThereChangesToUpload = false, or a full
        /// request with URL, headers, JSON body, query parameters and AreThereChangesToUpload =
        /// true. The builder comes from the factory and is tied to this service, the batch
        /// statistics and the batch parameters.
        /// </summary>
        public Dictionary<string, object> CreateUploadRequest(KSSyncBatch uploadStats,
                                                                       KSUploadBatchParams uploadBatchParams,
                                                                       Dictionary<string, object> context)
        {
            Dictionary <string, object> uploadRequestDictionary = new Dictionary<string, object>();
            IUploadRequestBuilder uploadRequestBuilder = KSUploadRequestBuilderFactory.GetUploadRequestFactory(this, uploadStats, uploadBatchParams);

            //Create update if sync session is called twice without calling presistent api
            if (uploadBatchParams.UploadBatchNumber == 1  
                &&!uploadRequestBuilder.AreThereRecordsToUpload())
            {
                uploadRequestDictionary.Add(KSConstants.AreThereChangesToUpload, false);
                KSSyncLogger.Instance.LogInfo("No pending changes found to upload in object service: " + Name);
                return uploadRequestDictionary;
            }

            // Reading EndPointURLString and Version can throw when this service is missing from
            // the setup list, and the exception propagates to the caller unchanged.
            uploadRequestDictionary.Add(KSConstants.Url, ((ICommonCapabilities)this).EndPointURLString);

            //requestheader creation
            Dictionary<string, string> headerValueDictionary = new Dictionary<string, string>();
            // The method-override header tells the server that this request is an upload.
            headerValueDictionary.Add(KSRequestHeaderFields.XHttpMethodOverride, KSRequestHeaderFields.HttpOverrideUpload);

            string objectServiceVersion = ((ICommonCapabilities)this).Version;
            if(objectServiceVersion !=null)
            {
                headerValueDictionary.Add(KSRequestHeaderFields.XLordevelAPIVersion, objectServiceVersion);
            }
            uploadRequestDictionary.Add(KSConstants.RequestHeaders, headerValueDictionary);

            //requestbody creation
            uploadRequestDictionary.Add(KSConstants.RequestBody, uploadRequestBuilder.GetUploadRequestJson());

            //queryparam creation
            uploadRequestDictionary.Add(KSConstants.RequestQueryParams, BuildUploadRequestQueryParams(context));
            uploadRequestDictionary.Add(KSConstants.AreThereChangesToUpload, true);

            return uploadRequestDictionary;
        }

        /// <summary>
        /// Copies context[SyncOptions][SyncUploadQueryParams] into a string map, converting each
        /// value with ToString and keeping null values as null. If either level is missing, the
        /// result is an empty dictionary, so callers always get a non-null map.
        /// </summary>
        private Dictionary<string, string> BuildUploadRequestQueryParams(Dictionary<string,object> context)
        {
            Dictionary<string, string> uploadRequestQueryParams = new Dictionary<string, string>();
            if(DictionaryUtility.TryGetValue(context,KSConstants.SyncOptions,out Dictionary<string,object> syncOptions))
            {
                if(DictionaryUtility.TryGetValue(syncOptions,KSPublicConstants.SyncUploadQueryParams, out Dictionary<string,object> queryParamKeyValues)){
                    foreach(KeyValuePair<string,object> paramKeyValue in queryParamKeyValues)
                    {
                        uploadRequestQueryParams.Add(paramKeyValue.Key, (paramKeyValue.Value == null ? null : paramKeyValue.Value.ToString()));
                    }
                }
            }
            return uploadRequestQueryParams;
        }

        /// <summary>
        /// Always permits sync; this service has no time-based restriction.
        /// </summary>
        public bool IsSyncPermittedNow()
        {
            return true;
        }

        /// <summary>
        /// Builds a fresh KSSDKObject for every unqualified object name and records how long that
        /// took in the upload statistics. It then lets the database helper select the changed rows
        /// that belong to the current batch.
        /// </summary>
        public List<KSSDKObject> ObjectsToUpload(KSSyncBatch uploadStats, KSUploadBatchParams uploadBatchParams)
        {
            KSSyncLogger.Instance.LogTrace("UploadSDKObjectCreate Started");
            long startTimeTicks = DateTime.Now.Ticks;
            List<KSSDKObject> sdkObjects = GetAllObjects();
            // The start ticks are passed to the performance helper, which computes the elapsed
            // time that is logged as milliseconds and stored in the batch statistics.
            ulong timeToInitObjects = PerformanceUtils.GetElapsedTime(Convert.ToUInt64(startTimeTicks));
            KSStatsUtils.SetSDKObjectCreationTimeForGivenStats(uploadStats, Convert.ToInt64(timeToInitObjects));
            KSSyncLogger.Instance.LogTrace("UploadSDKObjectCreate : " + timeToInitObjects + " ms");
            return KSSyncDatabaseHelper.GetDeltaChangesToUpload(sdkObjects, uploadBatchParams);
        }
        /// <summary>
        /// Keeps the uploaded objects so that PersistUpdatesFromUploadResponse can write the
        /// server's results back for the same objects.
        /// </summary>
        public void OnObjectsUpload(List<KSSDKObject> objects, KSUploadResponseMetadata responseMetadata)
        {
            sdkObjectsForUploadAndDownload = objects;
        }

        /// <summary>
        /// Delegates entirely to the response utility; a malformed response fails there, not here.
        /// </summary>
        public Dictionary<string, object> ParseUploadResponse(string response)
        {
            Dictionary<string, object> responseObjects = KSRequestResponseUtils.UploadResponseObjectsDictionaryFromJSONString(response);
            return responseObjects;
        }

        #endregion


        #region IPersistableObject

        /// <summary>
        /// Writes the downloaded object changes first, then the delta contexts from the sync
        /// context. The objects must come from ParseDownloadResponse in the same session, and the
        /// delta contexts are stored with the current Filter.
        /// </summary>
        public void PersistDownloadChangesWithDeltaContext(KSSyncContext syncContext)
        {
            KSSyncDatabaseHelper.PersistChangesOfObjectsAndDeltaContext(sdkObjectsForUploadAndDownload);

            PersistDeltaContext(syncContext);
        }

        /// <summary>
        /// Relies on OnObjectsUpload having stored the uploaded objects; it is not applied to a
        /// downloaded list.
        /// </summary>
        public void PersistUpdatesFromUploadResponse()
        {
            KSSyncDatabaseHelper.PersistUploadResponseForObjects(sdkObjectsForUploadAndDownload);
        }
        #endregion

        #region ISyncableObject
        public void PrepareForSession()
        {
            KSSyncLogger.Instance.LogInfo("Preparing the object service  " + Name + "for sync session");
        }

        /// <summary>
        /// Always succeeds and replaces any earlier listener.
        /// </summary>
        public bool SubscribeForSyncProgressEvents(ISyncProgressEventListener listener)
        {
            syncProgressEventListener = listener;
            return true;
        }

        /// <summary>
        /// Session-level listeners are not kept for object services, so this reports false and
        /// stores nothing.
        /// </summary>
        public bool SubscribeForSyncSessionUpdates(ISyncListener listener)
        {
            // Not applicable
            return false;
        }

        /// <summary>
        /// Forwards to the stored progress listener, which may be null if nobody subscribed or
        /// after UnsubscribeForSyncProgressEvents; the utility receives it as it is.
        /// </summary>
        public void SyncProgressEventNotification(ISyncableObject syncObject, KSSyncSessionPhase syncPhase,
                                                  KSSyncSessionState state, Dictionary<string, object> context)
        {
            KSSyncUtils.SendSyncProgressEventNotification(syncObject, syncProgressEventListener, syncPhase, state, context);
        }

        public bool UnsubscribeAllSyncSessionUpdates()
        {
            //Not applicable
            return false;
        }

        public bool UnsubscribeForSyncProgressEvents()
        {
            // Clearing the field also makes AreThereAnyListenersForSyncProgressEvents return
            // false.
            syncProgressEventListener = null;
            return true;
        }

        public bool UnsubscribeForSyncSessionUpdates(ISyncListener listener)
        {
            //Not applicable
            return false;
        }
        #endregion ISyncableObject

        /// <summary>
        /// Cancellation is handled by the engine, which finds the session for this instance.
        /// </summary>
        public bool CancelSync()
        {
            return KSSyncEngine.Instance.CancelSyncSessionForObject(this);
        }
        public bool AreThereAnyListenersForSyncProgressEvents()
        {
            return (syncProgressEventListener != null);
        }
        /// <summary>
        /// Checks the mode and the options, then hands the session to the sync engine. Any
        /// KSOfflineObjectsException, whether from validation or from starting the session, is
        /// reported through completionCallback with a ServerNotReachable status instead of being
        /// thrown; other exception types propagate. completionCallback must not be null for that
        /// error path to work.
        /// </summary>
        public void StartSync(Dictionary<string, object> options, KSCompletionCallback completionCallback,
                              KSSyncProgressCallback syncProgressCallback)
        {
            try
            {
                AssertMode(Mode);
                ValidateOptions(options);

                KSSyncLogger.Instance.LogInfo("Starting sync operation for object service : " + ((ICommonCapabilities)this).ObjectServiceName);

                KSSyncEngine.Instance.StartSyncSessionForObject(options, this, completionCallback, syncProgressCallback);
            }
            catch (KSOfflineObjectsException ex) 
            {
                KSSyncLogger.Instance.LogError("Sync failed with error: " + ex.ToString());
                KSSyncLogger.Instance.LogError("Stack trace: " + ex.StackTrace);
                Dictionary<string, object> responseObjDct = new Dictionary<string, object>();
                responseObjDct.Add(KSPublicConstants.Status, KSHTTPStatus.ServerNotReachable);
                completionCallback.OnCompletion(responseObjDct, ex);
            }
        }

        /// <summary>
        /// Static, so it checks the mode passed in rather than reading the field; StartSync passes
        /// the current Mode.
        /// </summary>
        private static void AssertMode(KSSDKObjectMode mode)
        {
            if (mode != KSSDKObjectMode.Offline)
            {
                throw new KSOfflineObjectsException(
                                                KSSyncErrorCodes.InternalInvalidSyncMode,
                                                KSSyncErrorDomains.OfflineObjects,                                                
                                                KSSyncErrorMessages.InternalInvalidSyncMode);
            }
        }

        /// <summary>
        /// Checks the filters first, then the sync config policy. SDK exceptions are rethrown as
        /// they are, and any other exception is wrapped as InternalGenericError, so StartSync's
        /// catch block sees every validation failure.
        /// </summary>
        private void ValidateOptions(Dictionary<string, object> options)
        {
            try
            {
                ValidateFilters(options);
                KSOptionsHelper.ValidateSyncConfigPolicy(options);
            }
            catch (KSOfflineObjectsException ex)
            {
                KSSyncLogger.Instance.LogError("Invalid options. Error: " + ex.ToString());
                throw ex;
            }
            catch (Exception msgEx)
            {
                KSSyncLogger.Instance.LogError("Invalid options. Error: " + msgEx.ToString());
                throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalGenericError,
                                                    KSSyncErrorDomains.OfflineObjects,
                                                    string.Format("{0}: {1}",
                                                                  KSSyncErrorMessages.
                                                                      InternalGenericError,
                                                                  msgEx.ToString()
                                                                 ), msgEx);
            }
        }

        /// <summary>
        /// Validates options[Filter] when it is present: it must be a non-empty dictionary, each
        /// key must name one of this service's objects (unqualified or fully qualified), and each
        /// value must be a non-blank string. Null options, or options without a Filter entry, pass.
        /// For example, a filter whose value is "" for a known object is rejected, and so is a key
        /// that names no object of this service.
        /// </summary>
        private void ValidateFilters(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogTrace("validateFilters Started.");
            if (options != null && options.ContainsKey(KSConstants.Filter))
            {
                object filter = options[KSConstants.Filter];
                if (!DictionaryUtility.IsNonEmptyDictionary(filter))
                {
                    KSSyncLogger.Instance.LogError("validateFilters Filters sent are either null/empty or of a unexpected datatype.");
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidFilters,
                                                        KSSyncErrorDomains.OfflineObjects,
                                                        KSSyncErrorMessages.SyncInvalidFilters);
                }

                var filters = filter as Dictionary<string, object>;
                foreach (KeyValuePair<string, object> kvp in filters)
                {
                    // Both lists come from PopulateObjectNames, so a key matches only objects
                    // found in the service's metadata.
                    if (ObjectNames.Contains(kvp.Key) || FullyQualifiedNamesForObjects.Contains(kvp.Key))
                    {
                        //Fix for a crash when filter value is an empty string
                        var filterValue = kvp.Value;
                        // Rejects non-string values before calling ToString, so numbers or nested
                        // dictionaries cannot pass as filters.
                        if (!(filterValue is string) || string.IsNullOrWhiteSpace(filterValue.ToString()))
                        {
                            string filterValueError = "Filter sent for object " + kvp.Key+ " is either null/empty string or not a String.";
                            KSSyncLogger.Instance.LogError(filterValueError);
                            throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidFilters,
                                                  KSSyncErrorDomains.OfflineObjects,
                                                  string.Format("{0}: {1}", KSSyncErrorMessages.SyncInvalidFilters,
                                                  filterValueError));
                        }
                    }
                    else
                    {
                        string filterError = kvp.Key + " sent in filter options doesn't belong to ObjectService " + Name;
                        KSSyncLogger.Instance.LogError(filterError);
                        throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncInvalidFilters,
                                                      KSSyncErrorDomains.OfflineObjects,
                                                      string.Format("{0}: {1}", KSSyncErrorMessages.SyncInvalidFilters,
                                                      filterError));

                    }
                }
            }
            KSSyncLogger.Instance.LogInfo("Filters sent in the options are valid.");
        }
        #region IDownloadableObject
        

        /// <summary>
        /// Builds a download request with the endpoint URL, an optional version header, a body and
        /// query parameters. Every failure, including an SDK exception, is logged and rethrown as
        /// SyncGenericError with the original exception as the inner exception.
        /// </summary>
        public Dictionary<string, object> CreateDownloadRequest(Dictionary<string, object> context)
        {
            KSSyncLogger.Instance.LogTrace(KSSdkLogMessages.CreateDownloadRequestObjectService + Name);
            Dictionary<string, object> downloadRequestDictionary = new Dictionary<string, object>();
            try
            {
                //first set the filter info
                Filter = context;
                Dictionary<string, string> queryParams = BuildDownloadRequestQueryParams(context);

                //build request body
                string requestBody = string.Empty;
                // If the context has no DownloadBatchNumber, the body stays an empty string. Batch
                // 2 and later resend the BatchContext string from the context unchanged, and fail
                // if it is absent. Batch 1 (or any value of 1 or less) builds the body from the
                // delta contexts stored in the database.
                if (DictionaryUtility.TryGetValue(context, KSConstants.DownloadBatchNumber, out int downloadBatchNumber))
                {
                    if (downloadBatchNumber > 1)
                    {
                        //fetch the last successful deltacontext
                        if (!DictionaryUtility.TryGetValue(context, KSMetadataConstants.BatchContext, out requestBody))
                        {
                            throw new KSOfflineObjectsException(
                                KSSyncErrorCodes.MetadataDownloadContextEmptyForObject,
                                KSSyncErrorDomains.OfflineObjects,                                
                                string.Format("{0}: {1}",
                                    "No delta context found while creating download request for the given object service",
                                    ((ICommonCapabilities)this).FullyQualifiedName));
                        }
                    }
                    else
                    {
                        List<Dictionary<string, object>> deltaContext = GetDeltaContext();
                        requestBody = BuildDownloadRequestBodyParam(deltaContext);
                    }
                }

                // The version header is added only when the version is non-null. A service missing
                // from the setup list throws here, and the catch below wraps it.
                string objectServiceVersion = ((ICommonCapabilities)this).Version;
                if (objectServiceVersion != null)
                {
                    Dictionary<string, string> requestHeader = new Dictionary<string, string>();
                    requestHeader.Add(KSRequestHeaderFields.XLordevelAPIVersion, objectServiceVersion);
                    downloadRequestDictionary.Add(KSConstants.RequestHeaders, requestHeader);
                }

                downloadRequestDictionary.Add(KSConstants.Url, ((ICommonCapabilities)this).EndPointURLString);
                downloadRequestDictionary.Add(KSConstants.RequestBody, requestBody);
                downloadRequestDictionary.Add(KSConstants.RequestQueryParams, queryParams);
            }
            catch(Exception ex)
            {
                KSSyncLogger.Instance.LogError("Error in building download request " +  ex.ToString());
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.SyncGenericError,
                    KSSyncErrorDomains.OfflineObjects,                    
                    string.Format("{0}: {1}",
                        KSSyncErrorMessages.SyncGenericError,
                        KSSdkLogMessages.ErrorInBuildingDownloadRequest + ex.Message), ex);
                
            }
            return downloadRequestDictionary;
        }

        /// <summary>
        /// Builds the JSON body as {"delta_context": {"objs": {name: {...}}}}, keyed by unqualified
        /// object names. A first pass adds each stored delta context under "delta". A second pass
        /// adds an OData string that combines the object's filter and $expand value. For example,
        /// an object named Employee with delta context "d1", filter "age gt 30" and expand value
        /// "Dept" gets "delta": "d1" and an OData entry "$filter=age gt 30&amp;$expand=Dept".
        /// </summary>
        public string BuildDownloadRequestBodyParam(List<Dictionary<string, object>> deltaContextList)
        {
            Dictionary<string, Dictionary<string,string>> objs = new Dictionary<string, Dictionary<string,string>>();

            Dictionary<string, string> expandValues = GetDollarExpandValueForAllObjectsInObjectService();
            if (deltaContextList != null && 0 < deltaContextList.Count)
            {

                for (int i = 0; i < deltaContextList.Count; i++)
                {
                    // Delta-context entries without an object name are skipped; an entry with a
                    // name but no delta context still adds an empty map for that object.
                    if (DictionaryUtility.TryGetValue(deltaContextList[i], KSConstants.ObjectName, out string onObjectName))
                    {
                        //do not send the namespace in request
                        string objectNameWithoutNamespace = KSMetadataUtils.ObjectNameFromFullyQualifiedName(onObjectName);

                        // For each object name,we have one delta context with filter information.
                        Dictionary<string, string> objectContext = new Dictionary<string, string>();
                        if (DictionaryUtility.TryGetValue(deltaContextList[i], KSConstants.DeltaContext, out string deltaConetxt))
                        {
                            objectContext.Add("delta", deltaConetxt);
                        }

                        // Dictionary.Add throws on a duplicate key, so the list must not contain
                        // two entries with the same unqualified name.
                        objs.Add(objectNameWithoutNamespace, objectContext);
                    }
     
                }               
            }

            // Walks every object of the service, not only those with a delta context, so filters
            // and expands are sent even for objects that have nothing stored yet.
            foreach (var objectName in FullyQualifiedNamesForObjects)
            {
                string objectNameWithoutNamespace = KSMetadataUtils.ObjectNameFromFullyQualifiedName(objectName);
                StringBuilder stringBuilder = new StringBuilder(string.Empty);

                string filterValue = string.Empty;
                // Filter is keyed by unqualified name while expandValues is keyed by fully
                // qualified name, which is why both forms are computed here.
                if (DictionaryUtility.TryGetValue(Filter, objectNameWithoutNamespace, out filterValue))
                {
                    stringBuilder.Append("$filter=").Append(filterValue);
                }

                if(expandValues.ContainsKey(objectName))
                {
                    // The "&" separator is added only when a $filter part is already present, so
                    // an expand-only object gets just "$expand=...".
                    if(string.IsNullOrWhiteSpace(stringBuilder.ToString()))
                    {
                        stringBuilder.Append("$expand=").Append(expandValues[objectName]);
                    }else
                    {
                        stringBuilder.Append('&').Append("$expand=").Append(expandValues[objectName]);
                    }
                    
                }
                
                // Objects with neither a filter nor an expand value add no OData entry.
                if (!String.IsNullOrWhiteSpace(stringBuilder.ToString()))
                {

                    if (DictionaryUtility.TryGetValue(objs, objectNameWithoutNamespace, out object objectInfo))
                    {
                        //If the deltacontext for the object has already been computed then add the filter param info
                        ((Dictionary<string, string>)objectInfo).Add(KSConstants.ODataString, stringBuilder.ToString());

                    }
                    else
                    {
                        // For a given object there is no deltacontext from backend which means there are no changes to download. This
                        // is obvious for a object service level sync. But we might have a valid filter information. In this case create a
                        // dictionary with odata string.
                        Dictionary<string, string> objectInfoNew = new Dictionary<string, string>();
                        objectInfoNew.Add(KSConstants.ODataString, stringBuilder.ToString());
                        objs.Add(objectNameWithoutNamespace, objectInfoNew);
                    }

                }
            }
            // When no object has a delta context, filter or expand value, the body is an empty
            // string rather than an empty JSON object.
            var requestBody = "";
            if (DictionaryUtility.IsNonEmptyDictionary(objs))
            {
                var reqBody = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>()
                {{"objs", objs}};

                var obj = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>
                {
                    {"delta_context", reqBody}
                };
                // Uses the shared JSON settings so the body is formatted the same way as the other
                // serialized requests.
                requestBody = JsonConvert.SerializeObject(obj, JsonFormatting.FormatSettings);
            }
            return requestBody;
        }

        /// <summary>
        /// Persists the deltacontext of objects in SDK Object store
        /// </summary>
        /// <param name="syncContext">Sync context (shared across sync operations) encapsulating the response received </param>
        public void PersistDeltaContext(KSSyncContext syncContext)
        {
            // Parses the per-object delta contexts out of the sync context. Nothing is written,
            // and nothing is logged as persisted, when the list is null or empty.
            List<Dictionary<string, object>> deltaContexts = KSDeltaContextUtils.ParseResponseContextIntoListForObjects(syncContext);
            if (deltaContexts != null && deltaContexts.Count > 0)
            {
                var prepStmtsList = new List<Dictionary<string, object>>();
                // Entries missing either an object name or a delta context are skipped with a
                // warning. Each kept entry gets the current Filter for that object, so Filter must
                // still hold the filter used by this download.
                for (int i = 0; i < deltaContexts.Count; i++)
                {
                    if (DictionaryUtility.TryGetValue(deltaContexts[i], KSConstants.ObjectName, out string objName))
                    {
                        if(DictionaryUtility.TryGetValue(deltaContexts[i], KSConstants.DeltaContext, out string deltacontext))
                        {
                            prepStmtsList.Add(PrepareDeltaContextSetForObject(objName, deltacontext));
                        }
                        else
                        {
                            KSSyncLogger.Instance.LogWarning("No deltacontext to persist for object " + objName);
                        }
                    }
                    else
                    {
                        KSSyncLogger.Instance.LogWarning("No deltacontext to persist for object " + objName);
                    }
                }

                //pass it onto database helper
                KSDeltaContextUtils.SetDeltaContextsForObjectNames(prepStmtsList);

                KSSyncLogger.Instance.LogInfo(KSSdkLogMessages.DeltacontextPersistedLog + Name);
            }        
        }

        /// <summary>
        /// Deserializes the response into the object-service download model and converts it into a
        /// dictionary with statistics attached. A null response returns null and leaves the stored
        /// object list untouched.
        /// </summary>
        public Dictionary<string, object> ParseDownloadResponse(string response, KSSyncBatch downloadStats)
        {
            Dictionary<string, object> dictionayObjects = null;
            if (response != null)
            {
                RequestResponseMetadata.KSObjectServiceDownloadResponse objectServiceDownloadResponse = JsonConvert.DeserializeObject<RequestResponseMetadata.KSObjectServiceDownloadResponse>(response, JsonFormatting.FormatSettings);
                dictionayObjects = KSRequestResponseUtils.GetDownloadResponseDictionaryFromOSDownloadResponse(objectServiceDownloadResponse, Name, downloadStats);
                // Replaces the stored object list only when the result contains DataObjects. If
                // that value is not a List<KSSDKObject>, the "as" cast stores null.
                if (dictionayObjects != null && dictionayObjects.ContainsKey(KSConstants.DataObjects))
                {
                    sdkObjectsForUploadAndDownload = dictionayObjects[KSConstants.DataObjects] as List<KSSDKObject>;
                }
            }
            return dictionayObjects;
        }
        #endregion

        /// <summary>
        /// Runs all rollback statements as one transaction, then clears the upload cache entries.
        /// The cache is only touched after the database step succeeds. Non-SDK exceptions are
        /// wrapped as SyncGenericRollbackError, and the method returns true only on success.
        /// </summary>
        internal bool Rollback()
        {
            KSSyncLogger.Instance.LogInfo("Rollback on ObjectService : " + Name + " Start");
            try
            {
                KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(BuildPreparedStatementsForRollbackForObjectService());
                ClearUploadCacheOnRollBack();
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogError("Rollback on ObjectService : " + Name + " failed with error: " + ex.Message);
                if (ex is KSOfflineObjectsException)
                {
                    throw ex;
                }
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.SyncGenericRollbackError,
                    KSSyncErrorDomains.OfflineObjects,
                    string.Format("{0}: {1}",
                        KSSyncErrorMessages.SyncGenericRollbackError, Name), ex);
            }
            KSSyncLogger.Instance.LogInfo("Rollback on ObjectService : " + Name + " is successful.");
            return true;
        }

        /// <summary>
        /// Removes the service-level cache entry, keyed by the service name, and then one entry for
        /// each object's fully qualified name. SDK exceptions are logged and rethrown; other
        /// exceptions pass through uncaught here.
        /// </summary>
        private void ClearUploadCacheOnRollBack()
        {
            try
            {
                //clear the objectservice level entry in the cache
                KSUploadCacheManager.Instance.Remove(((ICommonCapabilities)this).FullyQualifiedName);

                foreach (var fqn in FullyQualifiedNamesForObjects)
                {
                    KSUploadCacheManager.Instance.Remove(fqn);
                }
            }
            catch (KSOfflineObjectsException ex)
            {

                KSSyncLogger.Instance.LogError("Clearing Upload Cache on Rollback failed with error " + ex.ToString());
                throw ex;
            }

        }

        #region "Static Members"

        /// <summary>
        /// Caches one instance per exact service name for the whole process. The map uses the
        /// default string comparer and has no locking.
        /// </summary>
        private static Dictionary<string, KSSDKObjectService> sdkObjectServicesMap = new Dictionary<string, KSSDKObjectService>();

        /// <summary>
        /// After clearing, the next GetInstanceByName creates a new instance and so reads the
        /// metadata and setup lists again.
        /// </summary>
        public static void ClearObjectServiceMap()
        {
            sdkObjectServicesMap.Clear();
        }

        /// <summary>
        /// Returns the cached instance or constructs and caches a new one. If construction throws
        /// (blank name, or metadata not found), nothing is cached and the exception reaches the
        /// caller. A null name makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static KSSDKObjectService GetInstanceByName(string objectServiceName)
        {

            KSSyncLogger.Instance.LogTrace("Get an instance of KSSDKObjectService with name " + objectServiceName);

            KSSDKObjectService objectService;
            if (!sdkObjectServicesMap.TryGetValue(objectServiceName, out objectService))
            {

                objectService = new KSSDKObjectService(objectServiceName);

                sdkObjectServicesMap.Add(objectServiceName, objectService);
            }
            return objectService;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Collects rollback statements for every object of the service, using freshly built
        /// objects from GetAllObjects. SDK exceptions are rethrown as they are; others are wrapped
        /// as SetupGenericError.
        /// </summary>
        public List<PreparedStatement> BuildPreparedStatementsForRollbackForObjectService()
        {
            KSSyncLogger.Instance.LogDebug(KSSdkLogMessages.RollbackOSPreparedStatement + ((ICommonCapabilities)this).FullyQualifiedName);

            List<PreparedStatement> preparedStatementsForrollback = new List<PreparedStatement>();
            try
            {
                foreach (KSSDKObject sdkObject in GetAllObjects())
                {
                    preparedStatementsForrollback.AddRange(KSSyncDatabaseHelper.BuildPreparedStatementsForRollbackForObject(sdkObject, null));
                }
            }
            catch (KSOfflineObjectsException kse)
            {
                KSSyncLogger.Instance.LogError(KSSdkLogMessages.BuildRollBackPsFailed
                                               + ((ICommonCapabilities)this).FullyQualifiedName
                                               + KSSdkLogMessages.FailedWithError + kse.ToString());
                throw kse;
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogError(KSSdkLogMessages.BuildRollBackPsFailed
                                + ((ICommonCapabilities)this).FullyQualifiedName + KSSdkLogMessages.FailedWithError
                                + ex.ToString());
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SetupGenericError,
                                                    KSSyncErrorDomains.OfflineObjects,
                                                    string.Format("{0}: {1}",
                                                                   KSSyncErrorMessages.SetupGenericError,
                                                                   "Error in BuildPreparedStatementsForRollbackForObjectService"), ex);
            }//do not need to handle any other objects as the delta context can just be truncated
            KSSyncLogger.Instance.LogDebug("Building prepared statements for rollback on object service : " + ((ICommonCapabilities)this).FullyQualifiedName + " is successful ");

            return preparedStatementsForrollback;
        }        

        /// <summary>
        /// Creates new KSSDKObject instances on every call, one per unqualified object name, all in
        /// the unnamed namespace; nothing is cached between calls.
        /// </summary>
        private List<KSSDKObject> GetAllObjects()
        {           
            KSSyncLogger.Instance.LogTrace(KSSdkLogMessages.GetAllObjectsLog);
            List<KSSDKObject> objects = new List<KSSDKObject>();
            foreach (var objName in ObjectNames)
            {
                objects.Add(new KSSDKObject(objName,true, KSMetadataConstants.UnnamedNamespace, ""));
            }
            
            return objects;
        }

        /// <summary>
        /// Returns a new object bound to this service's name each time, without checking that
        /// objectName belongs to the service.
        /// </summary>
        public KSSDKObject GetObjectByName(string objectName)
        {
            KSSyncLogger.Instance.LogTrace(KSSdkLogMessages.SDKObjectServiceGetObjectByNameLog + Name);
            return new KSSDKObject(objectName, true, string.Empty, Name);
        }
       
        /// <summary>
        /// Looks up the root metadata by service name and throws if it is missing, so no instance
        /// exists without metadata.
        /// </summary>
        private void Initialize()
        {
            KSSyncLogger.Instance.LogTrace(KSSdkLogMessages.KSSDKObjectServiceInitialization);
            KSRootMetadataObject metadata;
            if (KSSetupManager.Instance.SetupContext.TryGetValue(((ICommonCapabilities)this).FullyQualifiedName, out metadata))
            {
                Metadata = metadata;
            }
            else
            {
                KSSyncLogger.Instance.LogError("Metadata not found for object service " + ((ICommonCapabilities)this).FullyQualifiedName);
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.MetadataInvalidObjectServiceName,
                    KSSyncErrorDomains.OfflineObjects,
                    string.Format("{0}: {1}",
                        KSSyncErrorMessages.MetadataSetupInvalidObjectServiceName,
                        "Metadata not found for object service: " + ((ICommonCapabilities)this).FullyQualifiedName));
            }

            // Must be created before PopulateObjectNames runs, because that method appends to this
            // list while it builds the unqualified list.
            FullyQualifiedNamesForObjects = new List<string>();
            ObjectNames = PopulateObjectNames();
            MetaInfo = new KSSyncMetaInfo(((ICommonCapabilities)this).FullyQualifiedName);
        }

        /// <summary>
        /// Populates the object names(unqualified) and fully qualified names for the objects
        /// </summary>
        /// <returns></returns>
        private List<string> PopulateObjectNames()
        {
            // Walks namespaces in order, then the objects within each namespace, and appends each
            // object's name and fully qualified name together. This keeps index i in both lists
            // pointing at the same object, which GetDollarExpandValueForAllObjectsInObjectService
            // relies on. Null metadata, namespaces or object entries are skipped, so missing
            // sections give empty lists.
            KSSyncLogger.Instance.LogTrace(KSSdkLogMessages.PopulateObjectNames);
            var objNames = new List<string>();
            if (Metadata != null)
            {
                OrderedDictionary nameSpaceMapList = Metadata.NamespaceMetadataDictionary;
                if (nameSpaceMapList != null)
                {
                    foreach (DictionaryEntry objectMetadataByNS in nameSpaceMapList)
                    {
                        KSNamespaceMetadata namespaceMetadataMap = objectMetadataByNS.Value as KSNamespaceMetadata;
                        if (namespaceMetadataMap != null)
                        {
                            OrderedDictionary objectMetadataMap = namespaceMetadataMap.ObjectMetadataDictionary;
                            if (objectMetadataMap != null)
                            {
                                foreach (KSObjectMetadata objMetadata in objectMetadataMap.Values)
                                {
                                    if (objMetadata != null)
                                    {
                                        objNames.Add(objMetadata.Name);
                                        FullyQualifiedNamesForObjects.Add(objMetadata.FullyQualifiedName);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            KSSyncLogger.Instance.LogDebug(KSSdkLogMessages.SDKObjectNamesPopulated + objNames);
            return objNames;
        }

        /// <summary>
        /// Always sends offline=true. It adds a batch-size parameter when SyncOptions has
        /// DownloadBatchSize, then merges the caller's SyncDownloadQueryParams, converted to
        /// strings with nulls kept. The merge runs after the internal entries are added.
        /// </summary>
        private Dictionary<string, string> BuildDownloadRequestQueryParams(Dictionary<string, object> context)
        {
            Dictionary<string, string> queryParams = new Dictionary<string, string>();

            //add offline as true
            queryParams.Add("offline", "true");

            //query param batch size
            if (DictionaryUtility.TryGetValue(context, KSConstants.SyncOptions, out Dictionary<string, object> downloadQueryParams))
            {
                if (DictionaryUtility.TryGetValue(downloadQueryParams, KSPublicConstants.DownloadBatchSize, out object batchSize))
                {
                    KSSyncLogger.Instance.LogInfo(KSSdkLogMessages.SettingBatchSize + batchSize);
                    queryParams.Add(KSMetadataConstants.BatchSizeFilter, batchSize.ToString());
                }

                //setting other request query params
                if (DictionaryUtility.TryGetValue(downloadQueryParams, KSPublicConstants.SyncDownloadQueryParams, out Dictionary<string, object> downloadRequestQueryParams))
                {
                    Dictionary<string, string> downloadReqQueryParams = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, object> qp in downloadRequestQueryParams)
                    {
                        downloadReqQueryParams.Add(qp.Key, (qp.Value == null ? null : qp.Value.ToString()));
                    }

                    //adding the query params passed by the user after any internal addition has already been done
                    DictionaryUtility.MergeDictionary(queryParams, downloadReqQueryParams);

                }
            }
            return queryParams;
        }        
       
        /// <summary>
        /// Reads the stored delta contexts for every object together with its current filter. SDK
        /// exceptions are rethrown; anything else becomes SyncGenericError.
        /// </summary>
        private List<Dictionary<string, object>> GetDeltaContext()
        {
            KSSyncLogger.Instance.LogTrace("Getting deltacontext for object service " + Name);
            List<Dictionary<string, object>> deltaContextList = null;
            try
            {
                deltaContextList = KSDeltaContextUtils.GetDeltaContextForGivenObjectNamesAndFilters(GetListOfObjectNameAndFilters());
            }
            catch (KSOfflineObjectsException kse)
            {
                KSSyncLogger.Instance.LogError("Error in fetching delta context " + kse.ToString());
                throw kse;
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogError("Error in fetching delta context " + ex.ToString());
                throw new KSOfflineObjectsException(
                    KSSyncErrorCodes.SyncGenericError, 
                    KSSyncErrorDomains.OfflineObjects,                    
                    string.Format("{0}: {1}",
                        KSSyncErrorMessages.SyncGenericError,
                        KSSdkLogMessages.ErrorInFetchingDeltacontext + ex.Message), ex);
            }
            return deltaContextList;
        }


        /// <summary>
        /// Produces one entry per fully qualified object name, holding the name and its filter. The
        /// filter is looked up by unqualified name and falls back to an empty string, so every
        /// object has an entry even without a filter.
        /// </summary>
        private List<Dictionary<string, string>> GetListOfObjectNameAndFilters()
        {
            KSSyncLogger.Instance.LogTrace("Getting list of object name and filters");
            List<Dictionary<string, string>> objectAndFilter = new List<Dictionary<string, string>>();
            foreach (var objName in FullyQualifiedNamesForObjects)
            {
                Dictionary<string, string> info = new Dictionary<string, string>();
                if (DictionaryUtility.TryGetValue(Filter, KSMetadataUtils.ObjectNameFromFullyQualifiedName(objName), out string filterValue))
                {
                    info.Add(KSConstants.Filter, filterValue);
                }
                else
                {
                    info.Add(KSConstants.Filter, string.Empty);
                }
                info.Add(KSConstants.ObjectName, objName);
                objectAndFilter.Add(info);
            }
            return objectAndFilter;
        }

        /// <summary>
        /// Pairs each unqualified name with the fully qualified name at the same index to find the
        /// namespace. For example, "hr.Employee" with "Employee" gives an index of 3, and the
        /// namespace becomes "hr" after dropping one separator character. When the unqualified name
        /// sits at the start, the namespace is empty. Only objects with a non-blank expand value
        /// are included, keyed by fully qualified name.
        /// </summary>
        private Dictionary<string, string> GetDollarExpandValueForAllObjectsInObjectService()
        {
            Dictionary<string, string> expand = new Dictionary<string, string>();
            int counter = 0;
            //adding support for object names to have namespace appended.
            foreach (string objn in ObjectNames)
            {
                string objName = FullyQualifiedNamesForObjects[counter++];
                string nsName = "";

                // IndexOf returns the first match, so the namespace is cut at the first place the
                // unqualified name appears in the qualified name.
                int ns_index = objName.IndexOf(objn);
                if (0 < ns_index)
                {
                    nsName = objName.Substring(0, ns_index - 1);
                }
                string odataString = KSCommonUtils.GetDollarExpandValueFromObjectOperations(KSSetupManager.Instance.ObjectMetadataForSDKObjectName(objn, nsName).Operations);
                if(!string.IsNullOrWhiteSpace(odataString))
                {
                    expand.Add(objName, odataString);
                }

            }

            return expand;
        }


        /// <summary>
        /// Prepares the Dictionary containing the deltacontext and object information
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="deltaContext"></param>
        /// <returns></returns>
        private Dictionary<string, object> PrepareDeltaContextSetForObject(string objectName, string deltaContext)
        {
            // Builds the record for one object that is stored with its delta context. It always
            // carries a filter entry, an empty string when the object has none, matching what
            // GetListOfObjectNameAndFilters queries with.
            Dictionary<string, object> deltaContextForObject = new Dictionary<string, object>();

            // object name
            deltaContextForObject.Add(KSConstants.ObjectName, objectName);

            //deltacontext
            deltaContextForObject.Add(KSConstants.DeltaContext, deltaContext);

            // filter
            string objectFilter = string.Empty;
            if (DictionaryUtility.TryGetValue(Filter, KSMetadataUtils.ObjectNameFromFullyQualifiedName(objectName), out objectFilter))
            {
                deltaContextForObject.Add(KSConstants.Filter, objectFilter);
            }
            else
            {
                deltaContextForObject.Add(KSConstants.Filter, string.Empty);
            }
            return deltaContextForObject;
        }

        /// <summary>
        /// Deletes the service's data in one transaction and lets any failure of that step
        /// propagate. After that, a failed vacuum with an SDK exception is only logged as a
        /// warning, so the method still returns true.
        /// </summary>
        internal bool ClearData(Dictionary<string, object> options)
        {
            KSSyncLogger.Instance.LogInfo("ClearData on ObjectService : " + Name + " Start");
            KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(BuildPreparedStatementsToClearData());
            try
            {
                //Executing vacuum to free up the free pages in DB
                KSSyncDatabaseHelper.ExecuteQuery(KSDatabaseConstants.SqlVacuumCommand);
                KSSyncLogger.Instance.LogInfo("ClearData successfully executed vacuum command in DB.");
            }
            catch (KSOfflineObjectsException ex)
            {
                KSSyncLogger.Instance.LogWarning("ClearData on ObjectService : " + Name + 
                    "Failed to execute vacuum command due to exception: " + ex.ToString());
            }
            KSSyncLogger.Instance.LogInfo("ClearData on ObjectService : " + Name + " is successful.");
            return true;
        }

        /// <summary>
        /// Builds delete statements for every object table of the service, plus one that removes
        /// the service's upload-cache row keyed by Name. ClearData runs them together as one
        /// transaction.
        /// </summary>
        private List<PreparedStatement> BuildPreparedStatementsToClearData()
        {
            KSSyncLogger.Instance.LogDebug(KSSdkLogMessages.ClearDataOSPreparedStatement + ((ICommonCapabilities)this).FullyQualifiedName);

            List<PreparedStatement> preparedStatements = new List<PreparedStatement>();           
            //add prepared statements to clear sdk object similar to "DELETE from Employee"
            preparedStatements.AddRange(KSSyncDatabaseHelper.BuildPreparedStatementsToClearDataInObjects(FullyQualifiedNamesForObjects));

            //add prepared statments to clear object service entry from KSDKUploadCache
            preparedStatements.Add(KSUploadCacheSqlQueryGenerator.GetPreparedStatementForDelete(Name));

            KSSyncLogger.Instance.LogDebug("Building prepared statements to clear data in ObjectService: " + Name + " is successful.");

            return preparedStatements;
        }

        #endregion
    }
}
