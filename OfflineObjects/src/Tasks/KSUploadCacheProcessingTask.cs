/*
 * Replays upload requests held in the upload cache. Execute builds an ordered list of sync objects
 * whose cached requests need retrying, based on the sync level of the object in the input context,
 * and always ends the list with that object itself. RetryCacheInOrder hands one object at a time
 * to the upload cache manager and starts the next only from the previous one's completion
 * callback, so retries run strictly in list order. Cache upload errors from each step are merged
 * into one "cacheUploadErrors" list in the output context. The first failure raises an error and
 * stops the chain; reaching the end copies the inputs to the output and marks the task Ended.
 */
#pragma warning disable 1591

namespace OfflineObjects.Tasks
{
    internal class KSUploadCacheProcessingTask : TaskFramework.Core.KSTask
    {
        /// <summary>
        /// Assigned only by UnpackInputs from the input context, not from the constructor argument,
        /// so Execute must unpack before the field is used.
        /// </summary>
        OfflineObjects.Interfaces.Objects.ISyncableObject syncObject;
        /// <summary>
        /// Filled by Execute and read by index in RetryCacheInOrder; the object at index i is
        /// retried only after index i-1 completes without error.
        /// </summary>
        System.Collections.Generic.List<OfflineObjects.Interfaces.Objects.ISyncableObject> syncableObjectsToRetry;
        #region initializers
        internal KSUploadCacheProcessingTask(OfflineObjects.Interfaces.Objects.ISyncableObject syncObject)
        {
            syncableObjectsToRetry = new System.Collections.Generic.List<OfflineObjects.Interfaces.Objects.ISyncableObject>();
            SDKCommons.CommonUtility.DictionaryUtility.AddOrUpdateDictionary(InputContext, "SyncObject", syncObject);
        }
        #endregion


        #region private helper methods
        void UnpackInputs()
        {
            // Reset first, so a missing or mistyped SyncObject entry leaves null rather than a
            // value from an earlier call.
            syncObject = null;
            object o;
            if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(InputContext, "SyncObject", out o))
            {
                syncObject = o as OfflineObjects.Interfaces.Objects.ISyncableObject;
            }
        }

        #endregion

        #region overridden methods

        public override void Execute()
        {
            UnpackInputs();
            try
            {
                switch (syncObject.SyncLevel)
                {
                    case OfflineObjects.Constants.KSSyncLevel.ObjectService:
                        {
                            // Object-service level: every object with cached entries found by the
                            // query is queued in row order, ahead of the service itself, which is
                            // added below.
                            syncableObjectsToRetry.AddRange(GetSyncObjectForRelatedCacheEntries(syncObject));
                        }
                        break;
                    case OfflineObjects.Constants.KSSyncLevel.Object:
                        {
                            // Object level: the object's service is queued so its cached requests
                            // are retried before the object's own.
                            syncableObjectsToRetry.Add(OfflineObjects.GenericObject.KSSDKObjectService.GetInstanceByName(syncObject.ObjectServiceName));
                        }
                        break;
                    default:
                        break;
                }
                // Added last at every level, so the object's own cached requests replay after
                // those of its related objects or its service; for other sync levels it is the
                // only entry.
                syncableObjectsToRetry.Add(syncObject);
            }
            catch(OfflineObjects.Exceptions.KSOfflineObjectsException e)
            {
                // Only KSOfflineObjectsException is caught here. The task raises it and returns
                // without starting any retries, so State is never set to Ended.
                OfflineObjects.Logger.KSSyncLogger.Instance.LogError("Error in upload cache processing task: "+e.ToString());
                RaiseError(e);
                return;
            }
            // Starts the chain at index 0; every later index is reached only from a completion
            // callback.
            RetryCacheInOrder(0);
        }

        void PopulateOutputContext(System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> syncErrors)
        {
            // A null list means the step reported no cache errors, and the output is left
            // unchanged.
            if (syncErrors != null)
            {
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> uploadCacheErrors = null;
                object o;
                if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(outputContext, "cacheUploadErrors", out o))
                {
                    uploadCacheErrors = o as System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;
                }

                if (uploadCacheErrors != null)
                {
                    // Appends into the list already stored, so the first stored list keeps growing
                    // with the errors of later steps.
                    uploadCacheErrors.AddRange(syncErrors);
                    return;
                }
                // The first non-null error list is stored under the key as it is.
                SDKCommons.CommonUtility.DictionaryUtility.AddOrUpdateDictionary(outputContext, "cacheUploadErrors", syncErrors);
            }
        }

        System.Collections.Generic.List<OfflineObjects.Interfaces.Objects.ISyncableObject> GetSyncObjectForRelatedCacheEntries(OfflineObjects.Interfaces.Objects.ISyncableObject syncObject)
        {
            System.Collections.Generic.List<OfflineObjects.Interfaces.Objects.ISyncableObject> results = new System.Collections.Generic.List<OfflineObjects.Interfaces.Objects.ISyncableObject>();
            System.Collections.Generic.List<string > objectNames = syncObject.ObjectNames;
            try
            {
                // Returns one row per upload cache entry of the given object names, each read for
                // its object_name and object_type columns.
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>> rows = OfflineObjects.Database.KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(OfflineObjects.UploadCache.KSUploadCacheSqlQueryGenerator.GetQueryForGettingUploadCacheEntriesInOrder(objectNames));
                foreach (System.Collections.Generic.Dictionary<string,object> row in rows)
                {
                    string objectName = null;
                    string objectType = null;
                    object o;
                    if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(row, "object_name", out o))
                    {
                        objectName = o as string;
                    }
                    if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(row, "object_type", out o))
                    {
                        objectType = o as string;
                    }
                    // Only rows whose object_type equals the name of the Object sync level produce
                    // a result, and other rows are skipped. A name repeated across rows yields one
                    // KSSDKObject per row.
                    if(objectType.Equals(OfflineObjects.Constants.KSSyncLevel.Object.ToString()))
                    {
                        results.Add(new OfflineObjects.GenericObject.KSSDKObject(objectName, true, "lordevel_unnamed", ""));
                    }
                }
                return results;
            }
            catch(OfflineObjects.Exceptions.KSOfflineObjectsException e)
            {
                // Passed on to Execute, which logs it and raises it as the task's error.
                throw e;
            }
        }

        void RetryCacheInOrder(int indexToBeProcessed)
        {
            // Recursion ends when the index reaches the list length. For example, with [service,
            // object], index 0 retries the service, and its callback calls index 1. That callback
            // calls index 2, which equals Count and finishes the task.
            if (indexToBeProcessed < syncableObjectsToRetry.Count)
            {
                OfflineObjects.Interfaces.Objects.ISyncableObject objToBeProcessed = syncableObjectsToRetry[indexToBeProcessed];
                OfflineObjects.Interfaces.Handlers.KSCompletionCallback completionHandler = new OfflineObjects.Interfaces.Handlers.KSCompletionCallback();
                completionHandler.Completion += (obj, error) =>
                {
                    // A success result may carry its own cacheUploadErrors list, which is merged
                    // into the task output before moving on.
                    if (error == null)
                    {
                        System.Collections.Generic.Dictionary<string, object> successResult = obj as System.Collections.Generic.Dictionary<string, object>;
                        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> uploadCacheErrors = null;
                        object o;
                        if (SDKCommons.CommonUtility.DictionaryUtility.TryGetValue(successResult, "cacheUploadErrors", out o))
                        {
                            uploadCacheErrors = o as System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>;
                        }
                        PopulateOutputContext(uploadCacheErrors);
                    }
                    else
                    {
                        OfflineObjects.Logger.KSSyncLogger.Instance.LogError("Error in upload cache processing task: " + error.ToString());
                        // An error stops the chain: the remaining objects are not retried and
                        // State is not set to Ended.
                        RaiseError(error);
                        return;
                    }
                    RetryCacheInOrder(indexToBeProcessed + 1);
                };
                OfflineObjects.UploadCache.KSUploadCacheManager.Instance.RetryCachedRequests(objToBeProcessed, completionHandler);
            }
            else
            {
                OfflineObjects.Logger.KSSyncLogger.Instance.LogInfo("Successfully completed the upload cache processing task");
                // Every input entry, including SyncObject, is added to or updated in the output
                // context before the task is marked Ended.
                foreach (System.Collections.Generic.KeyValuePair<string, object> kvp in InputContext)
                {
                    SDKCommons.CommonUtility.DictionaryUtility.AddOrUpdateDictionary(outputContext, kvp.Key, kvp.Value);
                }
                State = TaskFramework.Constants.TaskState.Ended;
            }
        }
        #endregion

    }
}
