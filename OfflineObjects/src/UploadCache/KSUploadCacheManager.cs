/*
 * Keeps one pending upload request per sync object in a local database table and replays it later.
 * Persist stores a row. RetryCachedRequests loads an object's row, bumps its attempt details, then
 * posts the stored body again with this singleton as the network callback. The sync object and
 * completion for that replay sit in two instance fields that OnNetworkResponseReceived reads when
 * the response arrives, so they refer to the replay started last. The caller's completion wrapper
 * deletes the row after success or a non-transient failure and keeps it after timeouts, an
 * in-progress request or a too-many-requests status.
 */
using System;
using System.Collections.Generic;
using SDKCommons.CommonUtility;
using SDKCommons.Database;
using SDKCommons.Database.QueryBuilder;
using OfflineObjects.Constants;
using OfflineObjects.Database;
using OfflineObjects.Exceptions;
using OfflineObjects.Interfaces.Handlers;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Utils;
using OfflineObjects.GenericObject;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.Logger;
using OfflineObjects.Setup.Utils;
using SDKCommons.Exceptions;

namespace OfflineObjects.UploadCache
{
    internal class KSUploadCacheManager : INetworkSyncCallback
    {
        /// <summary>
        /// Completion for the replay in flight, invoked by OnNetworkResponseReceived.
        /// </summary>
        private Completion Completionhandler;
        /// <summary>
        /// Sync object of the replay in flight, read by OnNetworkResponseReceived to parse and
        /// apply the response.
        /// </summary>
        private ISyncableObject currentRetrySyncable;
        internal delegate void Completion(object obj, KSOfflineObjectsException e);
        /// <summary>
        /// Lazy builds the shared instance on first use of Instance, and its default mode runs the
        /// factory only once even when threads race.
        /// </summary>
        private static readonly Lazy<KSUploadCacheManager> lazy = new Lazy<KSUploadCacheManager>(() => new KSUploadCacheManager());

        public static KSUploadCacheManager Instance => lazy.Value;


        internal KSUploadCacheManager()
        {
        }

        /// <summary>
        /// Inserts one row built from the object's column values, starting at zero reattempts and
        /// the current time, as a transaction of a single statement.
        /// </summary>
        public void Persist(KSUploadCacheObject uploadCacheObject)
        {
            List<PreparedStatement> statements = new List<PreparedStatement>()
            {
                KSUploadCacheSqlQueryGenerator.GetPreparedStatementForCreate(uploadCacheObject.GetUploadCacheObjectAsKeyValuePairs())
            };

            // fails silently
            KSSyncDatabaseHelper.ExecutePreparedStatementsAsTransaction(statements);
        }

        /// <summary>
        /// Reports through completionHandler: an error if reading or updating the row fails, an
        /// empty dictionary when nothing is cached, and otherwise the outcome of the replayed
        /// upload.
        /// </summary>
        internal void RetryCachedRequests(ISyncableObject syncableObject, KSCompletionCallback completionHandler)
        {
            KSUploadCacheObject uploadCacheObj;
            try
            {
                uploadCacheObj = Get(syncableObject.FullyQualifiedName);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Error while getting cache entry for: " 
                    + syncableObject.FullyQualifiedName + " with error : " + e.Message);
                completionHandler.OnCompletion(null, e);
                return;
            }

            if (uploadCacheObj == null)
            {
                KSSyncLogger.Instance.LogInfo("No cached requests found for object: " + syncableObject.FullyQualifiedName);
                completionHandler.OnCompletion(new Dictionary<string, object>(), null);
                return;
            }

            try
            {
                // The attempt count and time are bumped before the replay, so a failed replay
                // still counts as an attempt.
                UpdateDateAndReAttemptCountForCacheObject(uploadCacheObj);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Error while updating cache entry for: "
                   + syncableObject.FullyQualifiedName + " with error : " + e.Message);
                completionHandler.OnCompletion(null, e);
                return;
            }
            RetryUploadWithUploadCacheObject(syncableObject, uploadCacheObj, (obj, e) =>
            {
                if (e == null)
                {
                    KSSyncLogger.Instance.LogError("Cache processing successful for object: " + syncableObject.FullyQualifiedName);
                    try
                    {
                        // If clearing the row fails, the successful upload is reported as an
                        // error, while obj still carries the upload result.
                        Remove(syncableObject.FullyQualifiedName);
                    }
                    catch (KSOfflineObjectsException ex)
                    {
                        KSSyncLogger.Instance.LogError("Cache processing failed as unable to clear cache for object: "
                                + syncableObject.FullyQualifiedName + " with error : " + ex.Message);
                        e = ex;
                    }
                    completionHandler.OnCompletion(obj, e);
                }
                else
                {
                    // The status code comes from the error's UserInfo, which
                    // OnNetworkResponseReceived copies from the network exception; a value that is
                    // not an int leaves it null.
                    int? httpStatusCode = null;
                    if (DictionaryUtility.TryGetValue(e.UserInfo as Dictionary<string, object>, "httpStatus", out object code))
                    {
                        httpStatusCode = code as int?;
                    }
                    // Timeouts, a request already in progress and the too-many-requests status
                    // count as transient, so the row stays for the next retry. Any other error
                    // deletes the row, so that request is not replayed again.
                    if (e.ErrorCode == KSNetworkErrorCodes.NetworkConnectionTimeout ||
                            e.ErrorCode == KSNetworkErrorCodes.NetworkSocketTimeout ||
                             e.ErrorCode == KSSyncErrorCodes.NWRequestAlreadyInProgress ||
                            httpStatusCode == KSNetworkConstants.HttpTooManyRequests)
                    {
                        // the cache entry is kept for a later retry
                    }
                    else
                    {
                        try
                        {
                            KSUploadCacheManager.Instance.Remove(syncableObject.FullyQualifiedName);
                        }
                        catch (KSOfflineObjectsException ex)
                        {
                            // When deletion fails, the caller receives the deletion error instead
                            // of the upload error.
                            KSSyncLogger.Instance.LogError("Upload failed as there was an error while clearing upload cache: " + e.ToString());
                            completionHandler.OnCompletion(obj, ex);
                            return;
                        }
                    }
                    completionHandler.OnCompletion(obj, e);
                }
            });
        }

        /// <summary>
        /// Returns null when no row exists, throws when more than one row matches the name, and
        /// otherwise maps the single row's columns to a cache object.
        /// </summary>
        KSUploadCacheObject Get(string objectName)
        {
            List<Dictionary<string, object>> result = new List<Dictionary < string, object >> ();
            try
            {
                result = KSSyncDatabaseHelper.ExecuteSelectPreparedStatement(KSUploadCacheSqlQueryGenerator
                    .GetPreparedStatementForSelect(objectName));

                if (result.Count == 0)
                {
                    KSSyncLogger.Instance.LogDebug("No cache entry for given object");
                    return null;
                }
                if (result.Count > 1)
                {
                    KSSyncLogger.Instance.LogError("Duplicate entry for objectName: " + objectName + " in upload cache");
                    throw new KSOfflineObjectsException(KSSyncErrorCodes.InternalUploadCacheDuplicateEntryForSameObject, "OfflineObjectsError", "Upload cache has duplicate cache entry for same sync object");
                }
            }
            catch (KSOfflineObjectsException e)
            {
                throw e;
            }

            // A missing column yields null, which Convert.ToString turns into an empty string.
            return new KSUploadCacheObject(Convert.ToString(result[0].ContainsKey("object_name") ? result[0]["object_name"] : null),
                Convert.ToString(result[0].ContainsKey("object_type") ? result[0]["object_type"] : null),
                Convert.ToString(result[0].ContainsKey("request_body") ? result[0]["request_body"] : null),
                Convert.ToString(result[0].ContainsKey("request_id") ? result[0]["request_id"] : null),
                Convert.ToString(result[0].ContainsKey("request_context") ? result[0]["request_context"] : null));
        }

        /// <summary>
        /// Deletes the rows whose object_name matches; database errors propagate to the caller.
        /// </summary>
        public void Remove(String objectName)
        {
            try
            {
                KSSyncDatabaseHelper.ExecutePreparedStatement(KSUploadCacheSqlQueryGenerator.GetPreparedStatementForDelete(objectName));
                KSSyncLogger.Instance.LogInfo("Successfully cleared upload cache entry for the sync object: " + objectName);
            }
            catch (KSOfflineObjectsException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Passing null means the delete statement carries no where condition, so all cache rows
        /// are removed.
        /// </summary>
        public void ClearAll()
        {
            try
            {
                KSSyncDatabaseHelper.ExecutePreparedStatement(KSUploadCacheSqlQueryGenerator.GetPreparedStatementForDelete(null));
            }
            catch (KSOfflineObjectsException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// updates the cache with the last attempt details for a request
        /// </summary>
        /// <param name="uploadCacheObject"></param>
        public void UpdateDateAndReAttemptCountForCacheObject(KSUploadCacheObject uploadCacheObject)
        {
            try
            {
                // Matches the row by request id, then sets last_attempted to now and adds one to
                // no_of_reattempts in a single update.
                KSSyncDatabaseHelper.ExecuteQuery(KSUploadCacheSqlQueryGenerator.GetQueryForUpdatingLastAttemptDetails(uploadCacheObject.RequestCacheId));
                KSSyncLogger.Instance.LogInfo("Successfully cleared upload cache");
            }
            catch (KSOfflineObjectsException e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends the cached body again. The outcome arrives later through
        /// OnNetworkResponseReceived, not as a return value.
        /// </summary>
        void RetryUploadWithUploadCacheObject(ISyncableObject syncableObject, KSUploadCacheObject uploadCacheObj, Completion completionHandler)
        {
            try
            {
                String url = syncableObject.EndPointURLString;

                // Both are kept on the singleton because the network callback receives only the
                // response and an error.
                currentRetrySyncable = syncableObject;
                Completionhandler = completionHandler;

                // The headers mark the request as an upload, carry the cached request id and, when
                // the object has a version, the API version.
                Dictionary<string, string> headers = new Dictionary<string, string>(4);
                DictionaryUtility.AddOrUpdateDictionary<string, string>(headers, "X-Http-Method-Override", "UPLOAD");
                DictionaryUtility.AddOrUpdateDictionary<string, string>(headers, "X-Mivetia-RequestCacheId", uploadCacheObj.RequestCacheId);
                string version = syncableObject.Version;
                if (version != null)
                {
                    DictionaryUtility.AddOrUpdateDictionary<string, string>(headers, "X-Mivetia-API-Version", version);
                }

                string requestBody = uploadCacheObj.RequestBody;
                string requestContext = uploadCacheObj.RequestContext;

                Dictionary<string, object> requestContextMap = new Dictionary<string, object>(2);
                // The stored request context is JSON, and only its queryParams entry is used here.
                var contextDictionary = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(requestContext, JsonFormatting.FormatSettings);
                Dictionary<string, string> queryParams = null;
                if (DictionaryUtility.TryGetValue(contextDictionary, "queryParams", out object cacheReqQueryParams))
                {
                    // Json.NET deserialises nested objects as JObject, so a JObject is converted
                    // to a Dictionary<string, string> when the converter settings do not yield one.
                    queryParams = cacheReqQueryParams as Dictionary<string, string>
                        ?? (cacheReqQueryParams as Newtonsoft.Json.Linq.JObject)?.ToObject<Dictionary<string, string>>();
                }
                // This instance is passed as the callback, and requestContextMap goes out empty.
                KSSyncNetworkUtils.Post(url, headers, queryParams, requestBody, this, requestContextMap);
            }
            catch (KSOfflineObjectsException e)
            {
                // Failures raised while preparing or posting reach the completion with a null
                // result.
                completionHandler.Invoke(null, e);
            }
        }

        /// <summary>
        /// Reads the uploaded objects and the response metadata from a parsed response; an entry of
        /// the wrong type becomes null. The metadata check runs first, then OnObjectsUpload, then
        /// PersistUpdatesFromUploadResponse.
        /// </summary>
        internal void ProcessParsedUploadResponse(ISyncableObject syncableObject, Dictionary<string, object> response)
        {
            List<KSSDKObject> ksObjects = null;
            KSUploadResponseMetadata metadata = null;
            try
            {
                if (DictionaryUtility.TryGetValue<string, object>(response, "dataObjects", out object objects))
                {
                    ksObjects = objects as List<KSSDKObject>;
                }
                if (DictionaryUtility.TryGetValue<string, object>(response, "metadataObject", out object metadataObject))
                {
                    metadata = metadataObject as KSUploadResponseMetadata;
                }
            }
            catch (Exception e)
            {
                // Any exception while reading the entries is rewrapped as a sync upload error that
                // keeps the original as its inner exception.
                KSSyncLogger.Instance.LogError(e.ToString());
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncUploadError, "OfflineObjectsError",
                   String.Format("{0}: {1}",
                   "Sync upload failed with an error", "Error while retrieving objects from parsed upload response " + e.Message), e);
            }

            // Validating metadata
            KSMetadataUtils.CheckForErrorsInMetadata(metadata);

            // Processing the Response
            syncableObject.OnObjectsUpload(ksObjects, metadata);
            syncableObject.PersistUpdatesFromUploadResponse();
        }

        /// <summary>
        /// Network callback for the replay started by RetryUploadWithUploadCacheObject; each branch
        /// ends by invoking the stored completion.
        /// </summary>
        public void OnNetworkResponseReceived(string response, NetworkException networkException)
        {
            try
            {
                ISyncableObject syncableObject = currentRetrySyncable;
                if (networkException == null)
                {
                    if (!String.IsNullOrWhiteSpace(response))
                    {
                        // Upload Response on Device
                        Dictionary<string, object> parsedResponse = KSRequestResponseUtils.GetResponseDictionaryFromResponse(syncableObject, response);
                        // Processing can throw KSOfflineObjectsException, which the outer catch
                        // passes to the completion along with the raw response.
                        ProcessParsedUploadResponse(syncableObject, parsedResponse);

                        List<Dictionary<string, object>> cacheUploadErrors = null;

                        // Per-record upload errors are returned under cacheUploadErrors. The value
                        // is null when the entry is absent or is not a list of dictionaries.
                        if (DictionaryUtility.TryGetValue(parsedResponse, "uploadBatchErrors", out object errors))
                        {
                            cacheUploadErrors = errors as List<Dictionary<string, object>>;
                        }

                        Completionhandler.Invoke(new Dictionary<string, object>() {
                            { "cacheUploadErrors", cacheUploadErrors }
                        }, null);
                    }
                    else
                    {
                        // An empty or whitespace body on a call without a network error is
                        // reported as a cache upload error.
                        KSSyncLogger.Instance.LogError("Upload cache response validation failed ");
                        KSOfflineObjectsException e = new KSOfflineObjectsException(KSSyncErrorCodes.SyncCacheUploadError, "OfflineObjectsError",
                           "Pending sync requests failed with an error");
                        Completionhandler.Invoke(response, e);
                    }
                }
                else
                {
                    // The network error is rewrapped with its code, domain, message and UserInfo,
                    // so the retry completion can read httpStatus from it.
                    KSOfflineObjectsException e = new KSOfflineObjectsException(networkException.ErrorCode, networkException.Domain, networkException.Message, networkException);
                    e.UserInfo = networkException.UserInfo;
                    Completionhandler.Invoke(response, e);
                }

            }
            catch (KSOfflineObjectsException e)
            {
                Completionhandler.Invoke(response, e);
            }
        }
    }
}
