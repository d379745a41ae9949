using System;
using System.Collections.Generic;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.GenericObject;
using OfflineObjects.Constants;
using OfflineObjects.Utils;
using OfflineObjects.Logger;
using SDKCommons.CommonUtility;
using OfflineObjects.Stats;

namespace OfflineObjects.SyncMFInterface
{
    /// <summary>
    /// Provides APIs to perform CRUD operations on an object with data sync support
    /// </summary>

    public class KSSDKObjectSync
    {
        private KSSDKObject syncObject;

        /// <summary>
        /// Create KSSDKObjectSync object with provided name
        /// </summary>
        /// <param name="name">
        /// <para>String object which refers to name o object</para>
        /// </param>
        /// <exception cref="KSOfflineObjectsException">If object name is null or Empty or whitespace</exception>
        public KSSDKObjectSync(String name)
        {
            // Null, empty and whitespace-only names are rejected with error code 2400 before any
            // object is built, so syncObject is always set once construction returns.
            if (string.IsNullOrWhiteSpace(name))
            {
                KSSyncLogger.Instance.LogError("Cannot create Offline Object with name as null or empty string");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataSdkObjectSyncNameNilOrEmpty, KSSyncErrorDomains.OfflineObjects, "Cannot create Offline Object with name as null or empty string");
            }
            try
            {
                // This constructor fixes the service name to empty and passes a fixed placeholder
                // for the third argument, while the two-argument constructor below passes the
                // service name given by the caller.
                this.syncObject = new KSSDKObject(name, true, "lordevel_unnamed", "");
                KSSyncLogger.Instance.LogDebug("object Created : " + name);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("SDKObject creation failed - " + e.Message);
                // The exception is logged with context and rethrown to the caller of the
                // constructor, which has no callback to report through.
                throw e;
            }
        }
        /// <summary>
        /// Create KSSDKObjectSync object with provided name
        /// </summary>
        /// <param name="name">
        /// <para>String object which refers to name of the object</para>
        /// </param>
        /// <param name="objectServiceName">
        /// <para>It could be MobileFabric.</para>
        /// </param>
        /// <exception cref="KSOfflineObjectsException">If object name is null or Empty or whitespace</exception>
        public KSSDKObjectSync(string name, string objectServiceName)
        {
            if(string.IsNullOrWhiteSpace(name))
            {
                KSSyncLogger.Instance.LogError("Cannot create Offline Object with name as null or empty string");
                throw new KSOfflineObjectsException(KSSyncErrorCodes.MetadataSdkObjectSyncNameNilOrEmpty, KSSyncErrorDomains.OfflineObjects, "Cannot create Offline Object with name as null or empty string");
            }
            try
            {
                // The third argument is empty here; the service name comes from the caller and may
                // itself be null or empty.
                this.syncObject = new KSSDKObject(name, true, "", objectServiceName);
                KSSyncLogger.Instance.LogDebug("Object Created : " + name);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("SDKObject creation failed - " + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// This API gets the records which are pending for upload
        /// </summary>
        /// <param name="options">
        /// <para>predicate: predicate to filter the records</para>
        /// </param>
        /// <param name="kSSyncCallback">
		/// <para>success: called if the get records operation is success</para>
		/// <para>        record: {"uploadPending":{whether record is uploaded to server},"uploadFailed":{whether upload to server is failed},"recordData":{key value pairs of column names and values}}</para>
        /// <para>        sampleRecord : {"uploadPending":0,"uploadFailed":0,"recordData":{"not_null_ID":0,"first_name":"Sample"}}</para>
		/// <para>failure: called if the operation is fail with the reason for failure</para>
        /// </param>
        public void GetPendingRecordsForUpload(Dictionary<string, object> options, KSSyncCallback kSSyncCallback)
        {
            // On failure the same map carries a status entry with the error message in place of
            // the record list, so a caller reads one key or the other.
            Dictionary<string, object> resultData = new Dictionary<string, object>();
            try
            {
                List<Dictionary<string, object>> pendingSyncRecords = this.syncObject.GetPendingRecordsForUpload(options);
                resultData.Add("pendingSyncRecords", pendingSyncRecords);
            }
            catch (KSOfflineObjectsException error)
            {
                resultData.Add("status", error.Message);
                // The helper invokes the failure callback, or logs the given message when no
                // callback was passed.
                KSSyncMFUtils.InvokeFailureCallback(kSSyncCallback, resultData, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. Pending Records for Upload Fetch Failed : " + error.Message);
                return;
            }

            KSSyncMFUtils.InvokeSuccessCallback(kSSyncCallback, resultData, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. The Pending Records for Upload are fetched successfully.");
        }
        /// <summary>
        /// This API creats records in object. Before performing create operation this API performs validations, if any validaions are failed create records operation will not be performed
        /// </summary>
        /// <param name="record">
        /// <para>Dictionary which has records with column names and values</para>
        /// </param>
        /// <param name="options">
        /// <para>Dictionary which contains optional paramerts which can be used in api</para>
        /// <para>shouldDefer: indicates whether to defer upload record or not</para>
        /// </param>
        /// <param name="syncCallback">
		/// <para>success: called if the create operation is successful</para>
        /// <para>        inserted_record_count: inserted recors count in integer format</para>
		/// <para>failure: called if the create operation failure with the reason for failure</para>
        /// </param>
        public void Create(Dictionary<string, object> record, Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("Create record operation Called.");
            // This map is replaced by the one CreateRecordsInDatabase returns; the preset capacity
            // only matters if that call throws.
            Dictionary<string, object> result = new Dictionary<string, object>(4);

            bool success = true;
            try
            {
                KSSDKObjectRecord objectRecord = new KSSDKObjectRecord(record, this.syncObject);
                objectRecord.Action = KSSDKObjectRecordAction.create;
                result = this.syncObject.CreateRecordsInDatabase(objectRecord, options);
                KSSyncLogger.Instance.LogDebug("Completed create record operation.");
                // With no callback the method logs and returns here, so the success call at the
                // end is reached only when a callback exists.
                if (syncCallback == null)
                {
                    KSSyncLogger.Instance.LogDebug("Callbacks are not provided. Number of records created: " + result.Count);
                    return;
                }

            }
            catch (KSOfflineObjectsException owe)
            {
                // UserInfo is attached before OnFailure so the caller's exception carries this
                // object's details.
                owe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, owe);
                KSSyncLogger.Instance.LogError("Record Creation failed with error " + owe.ToString());
                success = false;
                if (syncCallback != null)
                {
                    syncCallback.OnFailure(owe);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Record Creation failed with error " + e.ToString());
                success = false;
                if (syncCallback != null)
                {
                    // Exceptions that are not KSOfflineObjectsException are wrapped with the ORM
                    // error code, so callbacks only ever receive KSOfflineObjectsException, with
                    // the cause kept as the inner exception.
                    KSOfflineObjectsException owe = new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e);

                    owe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject,owe);
                    syncCallback.OnFailure(owe);
                }
            }
            // success stays true only when no exception was caught, and a missing callback has
            // already returned above, so syncCallback is not null here.
            if (success)
            {
                syncCallback.OnSuccess(result);
            }
        }

        /// <summary>
        /// This API read records from object.
        /// </summary>
        /// <param name="options">
        /// <para>(optional) Dictionary which contains optional parameters
        ///     offset : offset to fetch the records, usually used with limit in pagination cases
        ///     limit : no of records to be fetched
        ///     orderByMap : sort the column data based on which caluse was provided save like array in swift "[["name" : "asc"], ["age" : "desc"], ["dob" : "asc"]]"
        ///     isDistinct : Remove duplicate rows based on the condition provided and fetch the data.
        ///     columns :  columns which are to be fetched "[["columnNames" : value_list, "ageAs : phoneNumber } ]]"
        ///     whereClause: Predicate level filter for read, example name='value'
        ///     groupBy : group the rows based on the column value "["columnName1", "columnName2" ]"
        /// </para>
        /// </param>
        /// <param name="syncCallback">
        /// success: called if the get recods operation is success with the list of read records
        /// failure: called if the operation is fail with the reason for failure
        /// </param>
        public void Get(Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace(" Get records operation Called.");
            List<Dictionary<string, object>> resultList = null;

            bool success = true;
            try
            {
                resultList = this.syncObject.ReadRecordsFromDatabaseWithOptions(options);
                KSSyncLogger.Instance.LogDebug("Completed Get records operation");
                // A null callback returns early; resultList.Count would throw here if the read
                // ever returned null.
                if (syncCallback == null)
                {
                    KSSyncLogger.Instance.LogDebug(" get  Callbacks are not provided. Number of records read: " + resultList.Count);
                    return;
                }

            }
            catch (KSOfflineObjectsException koe)
            {
                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                KSSyncLogger.Instance.LogError("Records fetch failed with error " + koe.Message);
                success = false;
                if (syncCallback != null)
                {
                    syncCallback.OnFailure(koe);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Records fetch failed with error " + e.Message);
                success = false;
                if (syncCallback != null)
                {
                    KSOfflineObjectsException koe = new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e);
                    koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                    syncCallback.OnFailure(koe);
                }
            }
            if (success)
            {
                syncCallback.OnSuccess(resultList);
            }
        }
        /// <summary>
        /// This API update record in object on its own with primary key with out options
        /// </summary>
        /// <param name="record">
        /// Dictionary which has records with column names and values
        /// </param>
        /// <param name="options">
        /// whereClause : predicate will be created with combination of columns
        /// </param>
        /// <param name="syncCallback">
        /// success: called if the update operation is successful
        /// updated_record_count: updated records count in integer format
        /// failure: called if the update operation failure with the reason for failure
        /// </param>
        public void UpdateByPK(Dictionary<string, object> record, Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("Update record operation Called.");
            int updatedCount = 0;
            bool success = true;
            try
            {
                KSSDKObjectRecord objectRecord = new KSSDKObjectRecord(record, this.syncObject);
                objectRecord.Action = KSSDKObjectRecordAction.update;
                Dictionary<string, object> mergedOptions = new Dictionary<string, object>();
                if (options != null)
                {
                    mergedOptions.MergeDictionary(options);
                }
                // Add, not AddOrUpdate, is used, so a caller options map that already holds
                // isUpdateByPK makes this throw, and that is reported as an ORM operation failure.
                mergedOptions.Add("isUpdateByPK", true);

                updatedCount = this.syncObject.UpdateRecordsInDatabase(objectRecord, mergedOptions);
                KSSyncLogger.Instance.LogDebug("Completed Update record operation");
                if (syncCallback == null)
                {
                    KSSyncLogger.Instance.LogDebug("Callbacks are not provided. Number of records updated: " + updatedCount);
                    return;
                }
            }
            catch (KSOfflineObjectsException koe)
            {
                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                KSSyncLogger.Instance.LogError("Record Updation failed with error " + koe.Message);
                success = false;
                if (syncCallback != null)
                {
                    syncCallback.OnFailure(koe);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Record Updation failed with error " + e.Message);
                success = false;
                if (syncCallback != null)
                {
                    KSOfflineObjectsException koe = new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e);
                    koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                    syncCallback.OnFailure(koe);
                }
            }
            // The count passed to OnSuccess is the value returned by UpdateRecordsInDatabase; zero
            // means no row matched.
            if (success)
            {
                syncCallback.OnSuccess(updatedCount); 
            }
        }
        /// <summary>
        /// This API performs update operation on records of object
        /// </summary>
        /// <param name="record">
        /// <para>Dictionary which has records with column names and values</para>
        /// </param>
        /// <param name="options">
        ///<para> whereClause predicate will be created with combination of columns
        ///</para>
        ///</param>
        /// 
        /// <param name="syncCallback">
		///<para>success: called if the update operation is success</para>
        ///<para>        updated_row_count : no of updated rows count in integer format</para>
		///<para>failure: called if the update operation is fail with the reason for failure</para>
        /// </param>
        public void Update(Dictionary<string, object> record, Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("Update record operation Called.");
            int updatedCount = 0;

            try
            {
                KSSDKObjectRecord objectRecord = new KSSDKObjectRecord(record, this.syncObject);
                objectRecord.Action = KSSDKObjectRecordAction.update;

                Dictionary<string, object> mergedOptions = new Dictionary<string, object>();
                // Unlike UpdateByPK, an empty options map is skipped, and AddOrUpdate below
                // overrides any isUpdateByPK from the caller, so this path always updates by
                // predicate.
                if (DictionaryUtility.IsNonEmptyDictionary(options))
                {
                    mergedOptions.MergeDictionary(options);
                }
                mergedOptions.AddOrUpdateDictionary("isUpdateByPK", false);
                updatedCount = this.syncObject.UpdateRecordsInDatabase(objectRecord, mergedOptions);
                KSSyncLogger.Instance.LogDebug("Completed update record operation");
            }
            catch (KSOfflineObjectsException koe)
            {
                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                string loggerMessage = "Record Updation failed with error " + koe.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name,"Callbacks are not provided." + loggerMessage);   
                return;
            }
            catch (Exception e)
            {
                // This wrapper drops the inner exception, unlike the other methods, so the
                // original stack trace is only in the log.
                KSOfflineObjectsException koe = new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                    string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message));

                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                string loggerMessage = "Record Updation failed with error " + e.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name, "Callbacks are not provided." + loggerMessage);
                return;
            }
            // Because both catch blocks return, this line runs only after a successful update,
            // with or without a callback.
            KSSyncMFUtils.InvokeSuccessCallback(syncCallback, updatedCount, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. Number of records updated: " + updatedCount);
        }      
		/// <summary>
        /// This API deletes records from object by primary key
        /// </summary>
        /// <param name="options">
        /// <para>(Optional) Dictionary which contains optional parameters</para>
        /// <para>record: value based which do deletion on given record if column was not provided it will fetch the records based on the with primary keys </para>
        /// <para>whereClause: Predicate level filter for delete</para>
        /// </param>
        /// <param name="syncCallback">
		/// <para>success: called if the delete operation is successful</para>
        /// <para>        affected_rows_count: returns just a true if success</para>
		/// <para>failure: called if the delete operation failure with the reason for failure</para>
        /// </param>
        public void DeleteByPK(Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("delete record operation Called.");
            bool status = false;
            bool success = true;
            try
            {
                Dictionary<string, object> mergedOptions = new Dictionary<string, object>();
                if (options != null)
                {
                    mergedOptions.MergeDictionary(options);
                }
                // Add throws if the caller already set isDeleteByPK, and that surfaces through the
                // generic catch as an ORM operation failure.
                mergedOptions.Add("isDeleteByPK", true);
                status = this.syncObject.DeleteRecordsInDatabase(mergedOptions);
                KSSyncLogger.Instance.LogDebug("Completed Delete record operation");
                if (syncCallback == null)
                {
                    KSSyncLogger.Instance.LogDebug("deleteByPK  Callbacks are not provided. Status of Delete operation: " + status.ToString());
                    return;
                }

            }
            catch (KSOfflineObjectsException koe)
            {
                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                KSSyncLogger.Instance.LogError("Record Deletion failed with error " + koe.Message);
                success = false;
                if (syncCallback != null)
                {
                    syncCallback.OnFailure(koe);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("deleteByPK  Record Deletion failed with error " + e.Message);
                success = false;
                if (syncCallback != null)
                {
                    KSOfflineObjectsException koe = new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e);
                    koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                    syncCallback.OnFailure(koe);
                }
            }
            if(success)
            {
                // OnSuccess receives the boolean status from DeleteRecordsInDatabase, not a count
                // of rows.
                syncCallback.OnSuccess(status); 
            }
        }
        /// <summary>
        /// This API deletes records from object
        /// </summary>
        /// <param name="options">
        /// <para>(Optional) Dictionary which contains optional parameters</para>
        /// <para>whereClause: Predicate level filter for delete</para>
        /// </param>
        /// <param name="syncCallback">
        /// <para>success: called if the delete operation is successful</para>
        /// <para>        affected_rows_count: returns just a true if success</para>
        /// <para>failure: called if the delete operation failure with the reason for failure</para>
        /// </param>
        public void Delete(Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("delete record operation called");
            bool status = false;


            try
            {
                Dictionary<string, object> mergedOptions = new Dictionary<string, object>();
                if (options != null)
                {
                    mergedOptions.MergeDictionary(options);
                }
                // Same rule as DeleteByPK: a caller key isDeleteByPK makes Add throw instead of
                // being overridden.
                mergedOptions.Add("isDeleteByPK", false);
                status = this.syncObject.DeleteRecordsInDatabase(mergedOptions);
                KSSyncLogger.Instance.LogDebug("completed delete record operation");
            }
            catch (KSOfflineObjectsException koe)
            {
                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                string loggerMessage = "Record Deletion failed with error " + koe.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name, "Callbacks are not provided." + loggerMessage);
                return;
            }
            catch (Exception e)
            {
                KSOfflineObjectsException koe = new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                    string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e);

                koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);

                string loggerMessage = "Record Deletion failed with error " + e.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name, "Callbacks are not provided." + loggerMessage);
                return;
            }
            KSSyncMFUtils.InvokeSuccessCallback(syncCallback, status, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. Status of Delete operation: " + status.ToString());
        }
        /// <summary>
        /// This API performs the rollback operation for the records
        /// </summary>
        /// <param name="primaryKeyValueMap">
		///<para>(optional) defines the primary key and primary key value for the records. Example: {“name” = “value”} </para>
        /// </param>
        /// <param name="syncCallback">
		///<para>success: called if the rollback is successful. Returns true of whether the rollback operation is success or not.</para>
		///<para>failure: called if the rollback operation is fail with the reason for failure</para>
        /// </param>
        public void Rollback(Dictionary<string, object> primaryKeyValueMap, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("Rollback on object : " + this.syncObject.Name + " Start.");
            try
            {
                // A null map is passed through as is; how the rollback scope depends on it is
                // decided by syncObject.Rollback.
                this.syncObject.Rollback(primaryKeyValueMap);
                if (syncCallback != null)
                {
                    // A successful rollback is logged at warning level so it stands out in logs,
                    // since it discards local changes.
                    KSSyncLogger.Instance.LogWarning("Rollback on object : " + this.syncObject.Name + " is successful.");
                    syncCallback.OnSuccess(true);
                }
                else
                {
                    // Without a callback the outcome only appears in the missing-callback message,
                    // with status true after success and false after failure.
                    KSCommonUtils.PrintMissingCallbackMsg("Callbacks are not provided. Status of rollback on object : " + this.syncObject.Name + " is: " + (true).ToString(), typeof(KSSDKObjectSync).Name);
                }
            }
            catch (KSOfflineObjectsException koe)
            {
                KSSyncLogger.Instance.LogError("Rollback on object : " + this.syncObject.Name + " failed with error: " + koe.Message);
                if (syncCallback != null)
                {
                    syncCallback.OnFailure(koe);
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callbacks are not provided. Status of rollback on object : " + this.syncObject.Name + " is: " + (false).ToString(),typeof(KSSDKObjectSync).Name);
                }
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Rollback on object : " + this.syncObject.Name + " failed with error: " + e.Message);
                if (syncCallback != null)
                {
                    // Wrapped like the CRUD methods so the failure callback always receives
                    // KSOfflineObjectsException; UserInfo is not attached on this path.
                    syncCallback.OnFailure(new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e));
                }
                else
                {
                    KSCommonUtils.PrintMissingCallbackMsg("Callbacks are not provided. Status of rollback on object : " + this.syncObject.Name + " is: " + (false).ToString(), typeof(KSSDKObjectSync).Name);
                }
                
            }
        }
        /// <summary>
        /// Initiates data syncronization with the Enterprise Datasource and uploads the changes that happened
		/// in this object to the datasource.
        /// </summary>
		/// <param name="options">
        /// (Optional) Options map
        /// getSyncStats: Option to retrieve sync stats.
        /// sync_config: Option to override the configurational parameters of the Objects.Sync Framework.
        /// </param>
		/// <param name="syncCallback">
		/// success: called if the sync operation is successful
		/// failure: called if the sync operation fails with the reason for failure
		/// </param>
		/// <param name="lordevelSyncProgressCallback">
        /// (Optional) Progress callback to receive the current progress of the sync session.
        /// kindOfData: Kind of information being synced. (service/download)
		/// currentOperation: Operation currently being performed. (begin/upload/download/commit/end)
		/// currentOperationStatus : Sub-oepration progress status (begin/success/failure)
		/// recordInfo: Consists of objectServiceName, sdkObjectName and RecordData.
		/// recordData : Dictionary of columnNames and column values.
        /// </param>
        public void StartSync(Dictionary<string, object> options, KSSyncCallback syncCallback, KSSyncProgressCallback lordevelSyncProgressCallback)
        {
            KSSyncLogger.Instance.LogTrace("object Start Sync Called.");
            // A null options map is swapped for an empty one so the engine never receives null;
            // the delegate above still holds the caller's own reference.
            Dictionary<string, object> updatedOptions = options;
            if (updatedOptions == null)
            {
                updatedOptions = new Dictionary<string, object>(8);
            }
            KSCompletionCallback completionCallback = new KSCompletionCallback();
            completionCallback.Completion += delegate (Object obj, KSOfflineObjectsException sbe)
            {
                if (sbe == null)
                {
                    if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> resultDic = obj as Dictionary<string, object>;

                        // Without a callback the delegate logs and returns before reading
                        // syncStats, so nothing is reshaped for a caller who cannot receive it.
                        if (syncCallback == null)
                        {
                            KSSyncLogger.Instance.LogTrace("Callbacks are not provided. Status of object sync operation: " + resultDic["status"].ToString());
                            return;
                        }
                        // The status entry is parsed from its text form, so an int or a numeric
                        // string both work. Only status 0 gets the stats handling; any other
                        // status still reaches OnSuccess with the result as it came back.
                        if (int.Parse(resultDic["status"].ToString()) == KSSyncErrorCodes.StatusSuccess)
                        {
                            KSSyncLogger.Instance.LogTrace("Completed object Sync Session, invoking success callback");
                            KSStats syncStats = resultDic["syncStats"] as KSStats;
                            if(syncStats != null)
                            {
                                KSSyncLogger.Instance.LogTrace(syncStats.SyncStats.ToString());
                            }
                            // The raw KSStats object is taken out before the callback sees the
                            // result, so the caller gets only the dictionary form added below, and
                            // only when getSyncStats was asked for.
                            resultDic.Remove("syncStats");

                            // The caller's original options map is tested here, not
                            // updatedOptions, so the getSyncStats lookup below reads the same map
                            // the caller passed; when the caller passed null, this extension is
                            // reached with null.
                            if (options.ShouldSendSyncStatsInResponse())
                            {
                                // getSyncStats is read through ToString, so a string or a boolean
                                // value both work; sendLastSyncOnly is true only when that text
                                // maps to KSStatsOptions.True, and other accepted values ask for
                                // the fuller stats.
                                bool sendLastSyncOnly = (options["getSyncStats"].ToString().SendSyncStatsInResponse() == KSStatsOptions.True);

                                Dictionary<string, object> syncStatsDic = syncStats.ToDictionary(sendLastSyncOnly);

                                DictionaryUtility.AddOrUpdateDictionary(resultDic, "syncStats", syncStatsDic);
                            }
                        }

                        syncCallback.OnSuccess(resultDic);
                    }
                    else
                    {
                        string errorMessage = "Resultant object of object sync is not a instance of Dictionary.";
                        KSSyncLogger.Instance.LogError("startSync" + errorMessage);
                        Dictionary<string, object> resultDic = new Dictionary<string, object>(2);
                        KSOfflineObjectsException koe = new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError, KSSyncErrorDomains.OfflineObjects,
                            string.Format("{0}: {1}", KSSyncErrorMessages.SyncGenericError, errorMessage));
                        koe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, koe);
                        resultDic.Add("errors", koe);

                        KSSyncMFUtils.InvokeFailureCallback(syncCallback, resultDic, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. Status of object sync operation: " + errorMessage);
                    }
                }
                else
                {
                    KSSyncLogger.Instance.LogError("object Sync Failed with error: " + sbe.Message + ". Invoking failure callback");
                    string loggerMessage = "Callbacks are not provided. Status of object sync operation: " + sbe.Message;
                    if (obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> resultDic = obj as Dictionary<string, object>;
                        // Sync errors returned with a failed sync are copied onto the exception,
                        // because the failure callback receives only the exception and not the
                        // result map. The property is cleared first so a value that is not a
                        // dictionary leaves null rather than stale errors.
                        if (resultDic.ContainsKey("syncErrors"))
                        {
                            sbe.SyncErrors = null;
                            object syncErrorsObj;
                            if (resultDic.TryGetValue("syncErrors", out syncErrorsObj))
                            {
                                sbe.SyncErrors = syncErrorsObj as Dictionary<string, object>;
                            }
                        }
                    }
                    // UserInfo is filled just before reporting so the failure carries this
                    // object's context, which the engine's own exception may lack.
                    sbe.UserInfo = KSCommonUtils.GetUserInfo(this.syncObject, sbe);
                    KSSyncMFUtils.InvokeFailureCallback(syncCallback, sbe, typeof(KSSDKObjectSync).Name, loggerMessage);
                }
            };
            // The completion delegate runs when the engine reports the end of the session, so the
            // success or failure callback fires from there, not when this method returns.
            this.syncObject.StartSync(updatedOptions, completionCallback, lordevelSyncProgressCallback);
        }
        /// <summary>
        /// Cancels the ongoing sync and rollsback the sync changes.
        /// This will rollback only for the transaction that is currently being executed.
        /// You have to free up any local db resources that you might be holding after the completion of Cancel sync.
		/// Once the sync is cancelled, next sync session will be started afresh.
        /// </summary>
		/// <param name="syncCallback">
		/// success: called if cancel sync operation is successful
		/// failure: called if cancel sync operation fails with the reason for failure
		/// </param>
        public void CancelSync(KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("object Cancel Sync Called.");
            bool cancelSyncResult = false;
            Dictionary<string, object> resultDic = null;

            try
            {
                cancelSyncResult = this.syncObject.CancelSync();
                resultDic = new Dictionary<string, object>();
                // The status entry goes to either callback, so a caller gets the same map shape
                // whether cancellation was accepted or not.
                resultDic.Add("status", cancelSyncResult);
                if (cancelSyncResult)
                {
                    KSSyncLogger.Instance.LogInfo("object Cancellation successful");
                    KSSyncMFUtils.InvokeSuccessCallback(syncCallback, resultDic, typeof(KSSDKObjectSync).Name, "object Cancellation successful");
                }
                else
                {
                    KSSyncLogger.Instance.LogError("object Cancellation failed");
                    // A false result from CancelSync is reported through the failure callback with
                    // the result map, not an exception.
                    KSSyncMFUtils.InvokeFailureCallback(syncCallback, resultDic, typeof(KSSDKObjectSync).Name, "object Cancellation failed");
                }
            }
            catch (KSOfflineObjectsException koe)
            {
                // Only KSOfflineObjectsException is caught here, so any other exception from
                // CancelSync reaches the caller of this method.
                KSSyncLogger.Instance.LogError("object Cancellation failed with exception : " + koe);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name, "object Cancellation failed");
            }
        }

        /// <summary>
        /// Marks an object or a set of objects in an object to get uploaded to the backend in the next sync session.
        /// </summary>
		/// <param name="options">
		/// shouldDefer: Boolean parameter whether to defer the object upload or not.
		/// whereClause: Predicate level filter for picking up the set of records.
		/// </param>
		/// <param name="syncCallback">
		/// success: called if mark for upload operation is successful
		/// failure: called if mark for upload operation fails with the reason for failure
		/// </param>
        public void MarkForUpload(Dictionary<string, object> options, KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogDebug("markforupload operation called");
            bool markforupload = false;

            try
            {
                // options is passed on unchanged, including null; shouldDefer and whereClause are
                // read by MarkForUploadInDatabase.
                markforupload = this.syncObject.MarkForUploadInDatabase(options);
                KSSyncLogger.Instance.LogDebug("completed markforupload operation");
            }
            catch (KSOfflineObjectsException koe)
            {
                string loggerMessage = "Record mark for upload failed with error " + koe.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. " + loggerMessage);
                return;
            }
            catch (Exception e)
            {
                string loggerMessage = "Record mark for upload failed with error " + e.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e), typeof(KSSDKObjectSync).Name, "Callbacks are not provided. " + loggerMessage);
                return;
                
            }
            KSSyncMFUtils.InvokeSuccessCallback(syncCallback, markforupload, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. Status of markForUpload operation: " + markforupload.ToString());
        }
        /// <summary>
        /// Gets the list of primary keys of the records which were deferred for upload earlier.
        /// </summary>
        public void GetUploadDeferredRecordKeys(KSSyncCallback syncCallback)
        {
            KSSyncLogger.Instance.LogTrace("markforupload operation called");
            List<Dictionary<string, object>> result = null;

            try
            {
                result = this.syncObject.GetDeferredRecordsFromDatabase();
                KSSyncLogger.Instance.LogInfo("deferred primary keys fetched operation");
            }
            catch (KSOfflineObjectsException koe)
            {
                string loggerMessage = "fetching deferred primary keys failed with error " + koe.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, koe, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. " + loggerMessage);
                return;
            }
            catch (Exception e)
            {
                string loggerMessage = "fetching deferred primary keys failed with error " + e.Message;
                KSSyncLogger.Instance.LogError(loggerMessage);
                KSSyncMFUtils.InvokeFailureCallback(syncCallback, new KSOfflineObjectsException(KSSyncErrorCodes.CRUDGenericError, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.CRUDGenericError, e.Message), e), typeof(KSSDKObjectSync).Name, "Callbacks are not provided. " + loggerMessage);
                return;
                
            }
            // The success message always reports true; the fetched list itself goes only to the
            // callback.
            KSSyncMFUtils.InvokeSuccessCallback(syncCallback, result, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. Status of differed primary keys fetching operation: " + true.ToString());
        }     
        /// <summary>
		///Deletes all the records in the object.
		///Should not be trigerred while sync is in progress.
        ///API will not return any errors if the object is already empty
        /// </summary>
        public void ClearData(Dictionary<string, object> options, KSSyncCallback callback)
        {
            // This logs the object's ToString value, not its Name property as Rollback does.
            KSSyncLogger.Instance.LogTrace("ClearData on Object : " + this.syncObject);
            try
            {
                this.syncObject.ClearData(options);
                // Success is reported as true right after ClearData returns, since the call itself
                // gives no status.
                KSSyncMFUtils.InvokeSuccessCallback(callback, true, typeof(KSSDKObjectSync).Name, "Callback is not provided. Status of clear data on Object is: " + true.ToString());
            }
            catch (KSOfflineObjectsException koe)
            {
                KSSyncLogger.Instance.LogError("clearData failed with error: " + koe.Message);
                string loggerMessage = "clearData failed with error: " + koe.Message;
                KSSyncMFUtils.InvokeFailureCallback(callback, koe, typeof(KSSDKObjectSync).Name, "Callbacks are not provided. " + loggerMessage);
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("clearData is failed with error: " + e.Message);
                string loggerMessage = "clearData is failed with error: " + e.Message;
                // Unknown errors here use the clear-data error code instead of the ORM code used
                // by the other methods, so callers can tell this failure apart.
                KSSyncMFUtils.InvokeFailureCallback(callback, new KSOfflineObjectsException(KSSyncErrorCodes.SyncObjectClearData, KSSyncErrorDomains.OfflineObjects,
                        string.Format("{0}: {1}", KSSyncErrorMessages.SyncObjectClearData, e.Message), e), typeof(KSSDKObjectSync).Name, "Callbacks are not provided. " + loggerMessage);
            }
        }
    }
}
