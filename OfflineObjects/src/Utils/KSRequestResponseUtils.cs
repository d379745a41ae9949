/*
 * Converts between the sync layer's in-memory records and the JSON exchanged with the server, in
 * both directions. On download, a response parser turns a single-object or object-service response
 * into lists of SDK objects, and key/value copying builds a metadata object from the response's
 * status fields. The results are returned in a dictionary under "dataObjects", "metadataObject"
 * and "downloadBatchErrors", and parse time and record counts go into the batch stats when they
 * are given. On upload, records are serialized into a payload with a "_metadata" block per record,
 * and the server's reply is parsed back into records to persist plus a metadata object. Records
 * can also be merged and ordered by their lowest replay sequence number, recursing into child
 * records when a parent has none.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfflineObjects.Exceptions;
using OfflineObjects.GenericObject;
using OfflineObjects.Interfaces.Capabilities;
using OfflineObjects.Interfaces.Objects;
using OfflineObjects.Logger;
using OfflineObjects.RequestResponseMetadata;
using OfflineObjects.RequestResponseParsers;
using OfflineObjects.ResponseParsers;
using OfflineObjects.Setup.Utils;
using SDKCommons.CommonUtility;
using System;
using System.Collections;
using OfflineObjects.ObjectModel;
using OfflineObjects.Constants;
using OfflineObjects.Stats;

namespace OfflineObjects.Utils
{
    /// <summary>
    /// Every method here is static and the class has no fields, so calls share nothing except the
    /// logger singleton and the shared JsonFormatting.FormatSettings that GetSyncContext changes.
    /// </summary>
    internal class KSRequestResponseUtils
    {
        /// <summary>
        /// Returns the "records" value only when it is a JSON array; a missing key or a non-array
        /// value gives null, because the `as` cast does not throw.
        /// </summary>
        internal static JArray DataRecordsFromJSONDictionary(JObject jsonObject)
        {
            JArray recordsArray = null;
            if (jsonObject.TryGetValue("records", out JToken recordsToken))
            {
                recordsArray = recordsToken as JArray;
            }
            return recordsArray;
        }

        /// <summary>
        /// Forwards its arguments unchanged to ResponseObjectsDictionaryFromNetworkResponse;
        /// downloadStats may be null.
        /// </summary>
        internal static Dictionary<string, object> ResponseObjectsDictionaryFromDownloadResponseObj(
            KSObjectDownloadResponse downloadResponse,
            string objectName,
            string objectServiceName,
            KSSyncBatch downloadStats)
        {
            return ResponseObjectsDictionaryFromNetworkResponse(downloadResponse, objectName, objectServiceName, downloadStats);
        }

        /// <summary>
        /// The "objects" array goes through the hierarchical upload parser, whose dictionary of
        /// records to persist is returned with the reply's top-level status fields added under
        /// "metadataObject".
        /// </summary>
        internal static Dictionary<string, object> ResponseObjectsDictionaryFromUploadResponse(JObject jsonObject)
        {
            JArray uploadResponseArray;
            KSUploadResponseMetadata uploadResponseMetadata;
            try
            {
                // Value<JArray> throws when "objects" holds a token that cannot become an array,
                // and the catch rewraps any such failure as a JSON-parsing sync error that keeps
                // the original as its inner exception. A missing key yields null, which is passed
                // on to the parser.
                uploadResponseArray = jsonObject.Value<JArray>("objects");
            }
            catch (Exception e)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError,
                                                         "OfflineObjectsError",
                                                         string.Format("{0}: {1}", "An error occurred while parsing json", e.ToString()),
                                                         e);
            }

            var responseParser = new KSHierarchicalUploadResponseParser(uploadResponseArray);
            var objectsAndMetadata = responseParser.GetRecordsToPersist();

            uploadResponseMetadata = UploadResponseMetadataFromJSONObject(jsonObject);
            // Dictionary.Add throws ArgumentException if the parser's result already holds a
            // "metadataObject" key.
            objectsAndMetadata.Add("metadataObject", uploadResponseMetadata);

            return objectsAndMetadata;
        }

        /// <summary>
        /// Works in two steps: it picks the known status keys out of the reply, then copies them
        /// onto a new KSUploadResponseMetadata.
        /// </summary>
        private static KSUploadResponseMetadata UploadResponseMetadataFromJSONObject(JObject jsonObject)
        {
            Dictionary<string, object> uploadMetadataDictionary = UploadMetadataDictFromJSONObject(jsonObject);
            return (UploadRequestMetadataFromDictionary(uploadMetadataDictionary));
        }

        /// <summary>
        /// Copies every top-level property of a record token into a new KSSDKObjectRecord, then
        /// drops "_metadata" so that only column data remains.
        /// </summary>
        internal static KSSDKObjectRecord CreateSDKObjectRecordFromJSONExcludingMetadata(JToken jsonObject)
        {
            KSSDKObjectRecord sdkObjectRecord = new KSSDKObjectRecord();
            // Round-tripping through a string with the shared format settings gives the record
            // newly parsed tokens, not nodes that belong to the caller's JSON tree.
            var tokenObject = JsonConvert.DeserializeObject<JObject>(jsonObject.ToString(), JsonFormatting.FormatSettings);
            foreach (var data in tokenObject)
            {
                sdkObjectRecord[data.Key] = data.Value;
            }
            // Because the removal runs after the copy, the record never keeps the per-record
            // metadata block, whether or not the input had one.
            sdkObjectRecord.Data.Remove("_metadata");

            return sdkObjectRecord;
        }

        /// <summary>
        /// Only keys present in the reply are stored, and absent ones are left out rather than set
        /// to null. "_metadata" is stored as "metadata", and the values stay as JTokens.
        /// </summary>
        private static Dictionary<string, object> UploadMetadataDictFromJSONObject(JObject jsonObject)
        {
            Dictionary<string, object> jsonDictionary = new Dictionary<string, object>(16);
            if (jsonObject.TryGetValue("_metadata", out JToken metadataValue)) { jsonDictionary.Add("metadata", metadataValue); }
            if (jsonObject.TryGetValue("httpStatusCode", out JToken statusCodeValue)) { jsonDictionary.Add("httpStatusCode", statusCodeValue); }
            if (jsonObject.TryGetValue("opstatus", out JToken opStatusValue)) { jsonDictionary.Add("opstatus", opStatusValue); }
            if (jsonObject.TryGetValue("errcode", out JToken errorCodeValue)) { jsonDictionary.Add("errcode", errorCodeValue); }
            if (jsonObject.TryGetValue("errmsg", out JToken errorMessageValue)) { jsonDictionary.Add("errmsg", errorMessageValue); }

            return jsonDictionary;
        }

        /// <summary>
        /// Each entry of intermediateErrors maps a row id (the key) to a message. The message text
        /// is collected and logged together with the record's primary-key values and the object's
        /// name. For example, key names ["id","code"] with values 7 and "A" log "[id: 7 code: A ]".
        /// A null input leaves the record untouched.
        /// </summary>
        internal static void SetIntermediateErrors(JObject intermediateErrors, KSSDKObject sdkObject, KSSDKObjectRecord sdkObjectRecord)
        {
            if (intermediateErrors != null)
            {
                var intermediateErrorsList = new List<string>(KSConstants.CollectionDefaultCapacity);
                foreach (var error in intermediateErrors)
                {
                    string key = error.Key;
                    var value = error.Value.ToString();
                    intermediateErrorsList.Add(value);

                    List<string> primaryKeys = sdkObject.Metadata.PrimaryKey.KeyNames;

                    var builder = new StringBuilder("");
                    foreach (String primaryKeyName in primaryKeys)
                    {
                        builder.Append(primaryKeyName).Append(": ").Append(sdkObjectRecord[primaryKeyName]).Append(' ');
                    }

                    KSSyncLogger.Instance.LogError("Upload failed for record with primary key: [" + builder + "] + , of object: "
                                                         + sdkObject.Name
                                                         + " (rowid:" + key
                                                         + "). , " + "INTERMEDIATE ERROR MESSAGE: " + value);
                }
                // The collected list replaces the record's IntermediateErrors, so an empty errors
                // object still sets it to an empty list.
                sdkObjectRecord.IntermediateErrors = intermediateErrorsList;
            }
        }

        /// <summary>
        /// The record must carry a "_metadata" object, because the chained call reads the key
        /// straight from whatever the first lookup returns.
        /// </summary>
        internal static string GetJSONRecordMetadataForKey(JToken recordObject, string key)
        {
            return recordObject.Value<JObject>("_metadata").Value<string>(key);
        }

        /// <summary>
        /// Serializes the metadata's SyncContext and wraps it, so a context that serializes to
        /// {"a":1} becomes {"delta_context":{"a":1}}. If serialization fails, a warning is logged
        /// and the builder's contents are returned with nothing appended.
        /// </summary>
        internal static string GetSyncContext(KSDownloadResponseMetadata responseMetadata)
        {
            var builder = new StringBuilder();
            try
            {
                // This sets NullValueHandling.Ignore on the shared settings object itself, so the
                // change stays in force for every later use of JsonFormatting.FormatSettings,
                // including the deserialization in CreateSDKObjectRecordFromJSONExcludingMetadata.
                JsonFormatting.FormatSettings.NullValueHandling = NullValueHandling.Ignore;
                string syncContext = JsonConvert.SerializeObject(responseMetadata.SyncContext, JsonFormatting.FormatSettings);
                builder.Append("{\"delta_context\":" + syncContext + "}");
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogWarning("Not able to parse sync context" + e.ToString());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Copies each entry onto a new upload metadata object. An entry whose value is itself a
        /// Dictionary&lt;string, object&gt; is flattened: its inner keys are set at the top level,
        /// and the outer key is dropped.
        /// </summary>
        private static KSUploadResponseMetadata UploadRequestMetadataFromDictionary(Dictionary<string, object> metadataDictionary)
        {
            KSUploadResponseMetadata responseMetadata = new KSUploadResponseMetadata();

            foreach (KeyValuePair<string, object> data in metadataDictionary)
            {
                object dataValue = data.Value;
                if (dataValue is Dictionary<string, object>)
                {
                    SetDataInDictionaryToMetadataObjectForUpload((Dictionary<string, object>)dataValue, responseMetadata);
                }
                else
                {
                    responseMetadata.SetValueForKey(data.Key, dataValue);
                }
            }

            return responseMetadata;
        }

        private static void SetDataInDictionaryToMetadataObjectForUpload(Dictionary<string, object> dataDictionary, KSUploadResponseMetadata uploadResponseMetadata)
        {
            foreach (KeyValuePair<string, object> data in dataDictionary)
            {
                object dataValue = data.Value;
                uploadResponseMetadata.SetValueForKey(data.Key, dataValue);

            }
        }

        /// <summary>
        /// Reads "_metadata.action" and parses it into the enum. The result is create when the
        /// metadata block is missing or the action is empty or whitespace. Enum.Parse here is
        /// case-sensitive and throws ArgumentException for a name that is not in the enum, unlike
        /// GetActionFromRecord, which ignores case and never throws on a bad name.
        /// </summary>
        internal static KSSDKObjectRecordAction ActionForRecord(JToken jsonObject)
        {
            KSSDKObjectRecordAction action = KSSDKObjectRecordAction.create;
            JObject metadataToken = jsonObject.Value<JObject>("_metadata");
            if (metadataToken != null)
            {
                string actionString = metadataToken.Value<string>("action");
                if (!string.IsNullOrWhiteSpace(actionString))
                {
                    action = (KSSDKObjectRecordAction)Enum.Parse(typeof(KSSDKObjectRecordAction), actionString);
                }
            }

            return (action);
        }

        /// <summary>
        /// Parses one named object's download response. The parse is timed, its error messages are
        /// read after it finishes, and the metadata is built even when no SDK objects were
        /// produced. The returned dictionary always holds "dataObjects" and "downloadBatchErrors",
        /// even when their values are null, so callers must check the values for null.
        /// </summary>
        internal static Dictionary<string, object> ResponseObjectsDictionaryFromNetworkResponse(KSObjectDownloadResponse objectDownloadResponse, string objectName, string objectServiceName, KSSyncBatch downloadStats)
        {
            // Start ticks come from DateTime.Now and are handed to PerformanceUtils.GetElapsedTime
            // as the starting point.
            long netCreationStartTimer = DateTime.Now.Ticks;
            KSSyncLogger.Instance.LogTrace("Started");
            var downloadResponseParser = new KSDownloadResponseParser();
            List<KSSDKObject> sdkObjectsList = downloadResponseParser.GetSDKObjectsListFromDownloadResponse(objectDownloadResponse, objectName, objectServiceName);
            List<Dictionary<string, object>> downloadBatchErrors = downloadResponseParser.ErrorMessages;

            ulong netSDKObjectTime = PerformanceUtils.GetElapsedTime((ulong)netCreationStartTimer);
            KSSyncLogger.Instance.LogTrace(netSDKObjectTime + " ms");

            KSDownloadResponseMetadata responseMetadata = DownloadResponseMetadataFromDownloadResponseObject(objectDownloadResponse);
            if (sdkObjectsList == null || sdkObjectsList.Count == 0)
            {
                KSSyncLogger.Instance.LogDebug("Found empty list of SDK Objects for object: " + objectName);
            }
            else
            {
                if (downloadStats != null)
                {
                    downloadStats.SDKObjectCreationTime = netSDKObjectTime;
                    // Only the first SDK object's records are counted here, whereas
                    // GetDownloadResponseDictionaryFromOSDownloadResponse sums the records of all
                    // objects.
                    downloadStats.NumberOfRecords = (uint)sdkObjectsList[0].Records.Count;
                }
            }

            Dictionary<string, object> dictionaryToReturn = new Dictionary<string, object>(8);
            dictionaryToReturn.Add("dataObjects", sdkObjectsList);

            if (responseMetadata != null)
            {
                dictionaryToReturn.Add("metadataObject", responseMetadata);
            }

            dictionaryToReturn.Add("downloadBatchErrors", downloadBatchErrors);

            return dictionaryToReturn;
        }

        private static KSDownloadResponseMetadata DownloadResponseMetadataFromDownloadResponseObject(KSObjectDownloadResponse downloadResponse)
        {
            // Builds the metadata in two steps: first a dictionary of the response's fields, then
            // a metadata object from that dictionary.
            return DownloadResponseMetadataFromDictionary(MetadataDictionaryFromDownloadResponse(downloadResponse));
        }

        /// <summary>
        /// Uses the same copying rule as the upload version: nested Dictionary&lt;string,
        /// object&gt; values are flattened onto the top level, and every other value is set under
        /// its own key.
        /// </summary>
        private static KSDownloadResponseMetadata DownloadResponseMetadataFromDictionary(Dictionary<string, object> metadataDictionary)
        {
            KSDownloadResponseMetadata responseMetadata = new KSDownloadResponseMetadata();

            foreach (KeyValuePair<string, object> data in metadataDictionary)
            {
                object dataValue = data.Value;
                if (dataValue is Dictionary<string, object>)
                {
                    SetDataInDictionaryToMetadataObjectForDownload((Dictionary<string, object>)dataValue, responseMetadata);
                }
                else
                {
                    responseMetadata.SetValueForKey(data.Key, dataValue);
                }
            }

            return responseMetadata;
        }

        private static void SetDataInDictionaryToMetadataObjectForDownload(Dictionary<string, object> dataDictionary, KSDownloadResponseMetadata downloadMetadataObject)
        {
            foreach (KeyValuePair<string, object> data in dataDictionary)
            {
                object dataValue = data.Value;
                downloadMetadataObject.SetValueForKey(data.Key, dataValue);

            }
        }

        /// <summary>
        /// This overload serves each object inside an object-service response. It always produces
        /// the same five keys, null values included, and adds no delta context or hasMoreRecords,
        /// because ExtractMetadataFromOSDownloadResponse sets those once at service level.
        /// </summary>
        private static Dictionary<string, object> MetadataDictionaryFromDownloadResponse(KSObjectsInOSDownloadResponse downloadResponse)
        {
            Dictionary<string, object> responseMetadata = new Dictionary<string, object>(16)
            {
                { "metadata", downloadResponse.Metadata },
                { "opstatus", downloadResponse.OpStatus },
                { "httpStatusCode", downloadResponse.HttpStatusCode },
                { "errcode", downloadResponse.ErrorCode },
                { "errmsg", downloadResponse.ErrorMessage }
            };
            return responseMetadata;
        }

        /// <summary>
        /// "deltacontext" is added only when SyncContext is non-null. Every other key is always
        /// present, even when its value is null.
        /// </summary>
        private static Dictionary<string, object> MetadataDictionaryFromDownloadResponse(KSObjectDownloadResponse downloadResponse)
        {
            Dictionary<string, object> responseMetadata = new Dictionary<string, object>(16);
            responseMetadata.Add("metadata", downloadResponse.Metadata);
            if (downloadResponse.SyncContext != null)
            {
                responseMetadata.Add("deltacontext", downloadResponse.SyncContext);
            }

            responseMetadata.Add("opstatus", downloadResponse.OpStatus);
            responseMetadata.Add("httpStatusCode", downloadResponse.HttpStatusCode);
            responseMetadata.Add("errcode", downloadResponse.ErrorCode);
            responseMetadata.Add("errmsg", downloadResponse.ErrorMessage);
            responseMetadata.Add("hasMoreRecords", downloadResponse.HasMoreRecords);
            return responseMetadata;
        }

        /// <summary>
        /// Returns null for a null dictionary and an empty metadata object for an empty one.
        /// Otherwise each entry is set as is, without the flattening of nested dictionaries that
        /// the other builders apply.
        /// </summary>
        public static KSObjectDownloadResponseMetadata ResponseMetadataFromDownloadMetadata(Dictionary<string, object> downloadMetadataDictionary)
        {
            KSObjectDownloadResponseMetadata responseMetadata = null;
            if (downloadMetadataDictionary != null)
            {
                responseMetadata = new KSObjectDownloadResponseMetadata();
                if (downloadMetadataDictionary.Count > 0)
                {
                    foreach (KeyValuePair<string, object> data in downloadMetadataDictionary)
                    {
                        object dataValue = data.Value;
                        responseMetadata.SetValueForKey(data.Key, dataValue);
                    }
                }
            }

            return responseMetadata;
        }

        /// <summary>
        /// Parsing is delegated to the object's own ParseUploadResponse. Only
        /// KSOfflineObjectsException is logged with the object's qualified name before it is
        /// rethrown; any other exception passes through without being logged.
        /// </summary>
        internal static Dictionary<string, object> GetResponseDictionaryFromResponse(ISyncableObject syncObject, string response)
        {
            try
            {
                return syncObject.ParseUploadResponse(response);
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Error while parsing upload response of object " + syncObject.FullyQualifiedName);
                throw e;
            }
        }

        internal static JObject BuildUploadPayloadFromObjects(
            List<KSSDKObjectRecord> uploadObjects,
            KSUploadRequestMetadata uploadRequestMetadata)
        {
            // Forwards its arguments unchanged to ConvertSDKObjectsToUploadPayload.
            return ConvertSDKObjectsToUploadPayload(uploadObjects, uploadRequestMetadata);
        }

        /// <summary>
        /// Builds the top-level upload payload in a fixed key order. Any exception is logged as a
        /// warning and the partly filled payload is still returned: keys added before the failure
        /// stay, and later ones are missing. For example, a null Echostring makes the foreach in
        /// SerializeEchoToJson throw, which leaves only "checksum" and "sessionID".
        /// </summary>
        private static JObject ConvertSDKObjectsToUploadPayload(List<KSSDKObjectRecord> records, KSUploadRequestMetadata uploadRequestMetadata)
        {
            JObject jsonPayload = new JObject();
            try
            {
                jsonPayload.Add("checksum", uploadRequestMetadata.Checksum);
                jsonPayload.Add("sessionID", uploadRequestMetadata.SessionID);
                jsonPayload.Add("echo", SerializeEchoToJson(uploadRequestMetadata.Echostring));
                // Both flags are sent as the strings "true" or "false", not as JSON booleans.
                jsonPayload.Add("hasMoreRecords", uploadRequestMetadata.HasMoreRecords.ToString().ToLower());
                jsonPayload.Add("abortonError", uploadRequestMetadata.ShouldAbortOnError.ToString().ToLower());
                jsonPayload.Add("_metadata", ConvertUploadRequestMetadataToJson(uploadRequestMetadata));
                jsonPayload.Add("records", GetRecordsJsonFromSDKObjectRecords(records));
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogWarning(e.ToString());
            }

            return jsonPayload;
        }

        /// <summary>
        /// Produces one JSON object per record, in list order. A null list throws here, and the
        /// caller's catch handles it.
        /// </summary>
        private static JToken GetRecordsJsonFromSDKObjectRecords(List<KSSDKObjectRecord> records)
        {
            JArray jArray = new JArray();
            foreach (KSSDKObjectRecord record in records)
            {
                jArray.Add(ConvertSDKObjectRecordToJson(record));
            }

            return jArray;
        }

        /// <summary>
        /// All four counts are written as strings. A failure is logged, and the keys added up to
        /// that point are returned.
        /// </summary>
        internal static JToken ConvertUploadRequestMetadataToJson(KSUploadRequestMetadata uploadRequestMetadata)
        {
            JObject metadataJson = new JObject();
            try
            {
                metadataJson.Add("totalNamespaces", uploadRequestMetadata.TotalNamespaces.ToString());
                metadataJson.Add("totalRecords", uploadRequestMetadata.TotalRecords.ToString());
                metadataJson.Add("totalObjects", uploadRequestMetadata.TotalObjects.ToString());
                metadataJson.Add("recordCount", uploadRequestMetadata.RecordCount.ToString());
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogWarning(e.ToString());
            }

            return metadataJson;
        }

        /// <summary>
        /// Keeps the echo strings in their list order as a JSON array.
        /// </summary>
        private static JToken SerializeEchoToJson(List<string> echostrings)
        {
            JArray echoArray = new JArray();
            foreach (string echo in echostrings)
            {
                echoArray.Add(echo);
            }

            return echoArray;
        }

        /// <summary>
        /// The columns to serialize come from the attribute keys of the parent object's metadata,
        /// so the record must have a ParentObject.
        /// </summary>
        internal static JObject ConvertSDKObjectRecordToJson(KSSDKObjectRecord record)
        {
            KSObjectMetadata objectMetadata = record.ParentObject.Metadata;
            return BuildRecordJsonUsingColumnNames(record, objectMetadata.Attributes.Keys);
        }

        /// <summary>
        /// Writes every non-null column value, removes binary attributes, then adds a "_metadata"
        /// block with the object's qualified name, checksum, action, duplicate flag and rowId.
        /// Every step that can fail is wrapped, so a bad column or metadata field costs only that
        /// entry and the record is still returned.
        /// </summary>
        internal static JObject BuildRecordJsonUsingColumnNames(KSSDKObjectRecord record, ICollection columnNames)
        {
            JObject recordJson = new JObject();
            foreach (string columnName in columnNames)
            {
                try
                {
                    // columnName refers to attributes. Serialize every non-null attribute in the ObjectRecord
                    // into JSON
                    if (record[columnName] != null)
                    {
                        // If JToken.FromObject cannot convert the value, or the name was already
                        // added, the exception is logged and that column is skipped.
                        recordJson.Add(columnName, JToken.FromObject(record[columnName]));
                    }
                }
                catch (Exception e)
                {
                    KSSyncLogger.Instance.LogWarning("Inserting value dataJson failed for the column: " + columnName + " " + e.ToString());
                }
            }

            // Binary attributes are removed after the loop, so they never reach the payload even
            // when columnNames lists them. Removing a name that is absent does nothing.
            foreach (string anAttribute in record.ParentObject.Metadata.BinaryAttributes.Keys)
            {
                recordJson.Remove(anAttribute);
            }

            JObject metaDataJson = new JObject();
            try
            {
                // The _metadata object
                metaDataJson.Add("object", ((ICommonCapabilities)record.ParentObject).FullyQualifiedName);
                metaDataJson.Add("checksum", record.RecordMetadata.Checksum);
                metaDataJson.Add("action", record.RecordMetadata.Action.ToString());
                metaDataJson.Add("ignore_duplicate", record.RecordMetadata.IgnoreOfflineDuplicates.ToString().ToLower());
                // rowId is "replaysequencenumber" converted to int, so "12" becomes 12. It is -1
                // when the record has no such value, and LowestReplaySequenceNumberOfHierarchy
                // treats -1 as "look in the child records".
                metaDataJson.Add("rowId", record["replaysequencenumber"] != null ? JToken.FromObject(Convert.ToInt32(record["replaysequencenumber"])) : JToken.FromObject(-1));
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogWarning(e.ToString());
            }

            // This has its own try so that a failure part-way through building the metadata still
            // attaches the fields gathered so far.
            try
            {
                recordJson.Add("_metadata", metaDataJson);
            }
            catch (Exception ex)
            {
                KSSyncLogger.Instance.LogWarning(ex.ToString());
            }

            return recordJson;
        }

        /// <summary>
        /// Parses a response that covers several objects of one object service. Record counts are
        /// summed across all objects, so objects with 5 and 3 records give 8. Unlike the
        /// single-object path, "downloadBatchErrors" is added only when it is non-null. Exceptions
        /// other than KSOfflineObjectsException are logged and rewrapped as a generic sync error.
        /// </summary>
        internal static Dictionary<string, object> GetDownloadResponseDictionaryFromOSDownloadResponse(KSObjectServiceDownloadResponse osDownloadResponse, string objectServiceName, KSSyncBatch downloadStats)
        {
            Dictionary<string, object> downloadResponseDictionary = new Dictionary<string, object>(3);

            try
            {
                long netCreationStartTimer = DateTime.Now.Ticks;
                KSDownloadResponseParser downloadResponseParser = new KSDownloadResponseParser();
                List<KSSDKObject> sdkObjectsList = downloadResponseParser.GetSDKObjectsListFromDownloadResponse(osDownloadResponse, objectServiceName);
                ulong netSDKObjectTime = PerformanceUtils.GetElapsedTime((ulong)netCreationStartTimer);
                KSSyncLogger.Instance.LogTrace(netSDKObjectTime + " ms");
                if (sdkObjectsList == null || sdkObjectsList.Count == 0)
                {
                    KSSyncLogger.Instance.LogDebug("Found empty list of SDK Objects");
                }
                else
                {
                    int numberOfRecords = 0;
                    foreach (KSSDKObject sdkObject in sdkObjectsList)
                    {
                        numberOfRecords += sdkObject.Records.Count;
                    }

                    if (downloadStats != null)
                    {
                        downloadStats.SDKObjectCreationTime = netSDKObjectTime;
                        downloadStats.NumberOfRecords = (uint)numberOfRecords;
                    }
                }

                downloadResponseDictionary.Add("dataObjects", sdkObjectsList);

                KSDownloadResponseMetadata responseMetadata = ExtractMetadataFromOSDownloadResponse(osDownloadResponse);
                if (responseMetadata != null)
                {
                    downloadResponseDictionary.Add("metadataObject", responseMetadata);
                }
                else
                {
                    KSSyncLogger.Instance.LogDebug("Found null/empty download response metadata");
                }

                List<Dictionary<string, object>> downloadBatchErrors = downloadResponseParser.ErrorMessages;
                if (downloadBatchErrors != null)
                {
                    downloadResponseDictionary.Add("downloadBatchErrors", downloadBatchErrors);
                }
            }
            catch (KSOfflineObjectsException e)
            {
                KSSyncLogger.Instance.LogError("Error while parsing download response for objects and metadata");
                throw e;
            }
            catch (Exception e)
            {
                KSSyncLogger.Instance.LogError("Error while parsing download response for objects and metadata with exception: " + e.Message);
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericError,
                                                         "OfflineObjectsError",
                                                         string.Format("{0}: {1}", "An error has occurred in the sync layer", e.ToString()),
                                                         e);
            }

            return downloadResponseDictionary;
        }

        /// <summary>
        /// Each object in the response gets its own KSObjectDownloadResponseMetadata, registered
        /// under the object's Name. The service-level delta context, HTTP status, opstatus and
        /// hasMoreRecords are then set on the top-level object. A null response gives an empty
        /// metadata object.
        /// </summary>
        private static KSDownloadResponseMetadata ExtractMetadataFromOSDownloadResponse(KSObjectServiceDownloadResponse osDownloadResponse)
        {
            KSDownloadResponseMetadata downloadResponseMetadata = new KSDownloadResponseMetadata();

            if (osDownloadResponse != null)
            {
                List<KSObjectsInOSDownloadResponse> objectsInOs = osDownloadResponse.Objects;
                if (objectsInOs != null)
                {
                    for (int j = 0; j < objectsInOs.Count; j++)
                    {
                        KSObjectsInOSDownloadResponse objectInOSDownloadResponse = objectsInOs[j];

                        string objName = objectInOSDownloadResponse.Name;
                        // The five-key dictionary from the per-object overload is never null, so
                        // this conversion always returns a metadata object.
                        KSObjectDownloadResponseMetadata sdkObjectDownloadResponseMetadata =
                            ResponseMetadataFromDownloadMetadata(MetadataDictionaryFromDownloadResponse(objectInOSDownloadResponse));
                        downloadResponseMetadata.SetDownloadResponseMetadata(sdkObjectDownloadResponseMetadata, objName);
                    }
                }

                downloadResponseMetadata.SetValueForKey("deltacontext", osDownloadResponse.SyncContext);
                downloadResponseMetadata.SetValueForKey("httpStatusCode", osDownloadResponse.HttpStatusCode);
                downloadResponseMetadata.SetValueForKey("opstatus", osDownloadResponse.OpStatus);
                downloadResponseMetadata.SetValueForKey("hasMoreRecords", osDownloadResponse.HasMoreRecords);
            }

            return downloadResponseMetadata;
        }

        /// <summary>
        /// Turns the raw reply text into a JObject, reporting any parse failure as a JSON-parsing
        /// sync error, and then follows the same path as
        /// ResponseObjectsDictionaryFromUploadResponse.
        /// </summary>
        internal static Dictionary<string, object> UploadResponseObjectsDictionaryFromJSONString(string response)
        {
            JObject jsonObject;
            try
            {
                jsonObject = KSCommonUtils.JsonObjectFromJSONString(response);
            }
            catch (Exception e)
            {
                throw new KSOfflineObjectsException(KSSyncErrorCodes.SyncGenericJSONParsingError,
                                                    "OfflineObjectsError",
                                                    string.Format("{0}: {1}", "An error occurred while parsing json", e.ToString()),
                                                    e);
            }

            return ResponseObjectsDictionaryFromUploadResponse(jsonObject);
        }

        /// <summary>
        /// Returns the text of "_metadata"[key] only when "_metadata" is stored as a
        /// Dictionary&lt;string, object&gt;. A missing key, a missing block, or a block stored as a
        /// JObject all give null.
        /// </summary>
        internal static string GetValueForKeyFromRecordMetadata(Dictionary<string, object> recordObject, string key)
        {
            object metadataVal;
            string metadataStrVal = null;
            if (recordObject.TryGetValue("_metadata", out metadataVal))
            {
                var metadataDict = metadataVal as Dictionary<string, object>;
                if (metadataDict != null && metadataDict.TryGetValue(key, out metadataVal))
                {
                    metadataStrVal = metadataVal.ToString();
                }
            }

            return metadataStrVal;
        }

        /// <summary>
        /// Despite the variable's name, this returns the JToken itself, not a string, or null when
        /// either key is missing. Both the record and its "_metadata" value must be JObjects for
        /// the casts to work.
        /// </summary>
        internal static object GetValueForKeyFromRecordMetadata(JToken recordObject, string key)
        {
            JToken metadataVal = null;
            object metadataStrVal = null;
            if (((JObject)recordObject).TryGetValue("_metadata", out metadataVal) && metadataVal != null && ((JObject)metadataVal).TryGetValue(key, out metadataVal))
            {
                metadataStrVal = metadataVal;
            }

            return metadataStrVal;
        }

        /// <summary>
        /// Expects "_metadata" to be stored as a JObject and reads its "action" value, ignoring
        /// case. The result of TryParse is not checked, so an unknown name leaves the enum's
        /// default (zero) value. A missing "_metadata" key throws KeyNotFoundException.
        /// </summary>
        internal static KSSDKObjectRecordAction GetActionFromRecord(Dictionary<string, object> record)
        {
            KSSDKObjectRecordAction action;
            Enum.TryParse(((record["_metadata"] as JToken) as JObject)["action"].ToString(), true, out action);
            return action;
        }

        /// <summary>
        /// Copies every property as its JToken value, "_metadata" included, without re-parsing.
        /// This differs from CreateSDKObjectRecordFromJSONExcludingMetadata, which re-parses and
        /// drops "_metadata".
        /// </summary>
        internal static KSSDKObjectRecord GetSDKObjectRecordFromJSONObject(JObject jsonObject)
        {
            KSSDKObjectRecord record = new KSSDKObjectRecord();
            foreach (var data in jsonObject)
            {
                string columnName = data.Key.ToString();
                object columnValue = data.Value;
                record[columnName] = columnValue;
            }

            return record;
        }

        /// <summary>
        /// Returns a new JArray ordered by each record's lowest replay sequence number, looking
        /// through its whole hierarchy. For example, records with rowIds 7 and 5, plus one with
        /// rowId -1 whose children hold 3 and 9, come out in the order: the -1 record (3), then 5,
        /// then 7.
        /// </summary>
        internal static JArray MergeArraysAndSortRecordsByReplaySequenceNumber(JArray arrayOne, JArray arrayTwo)
        {
            // merge all the records from the second parameter into the first parameter
            KSCommonUtils.MergeArrayTwoIntoArrayOne(arrayOne, arrayTwo);

            // sorts all the records with ascending rowid, needed for hierarchical upload
            List<JObject> allRecords = new List<JObject>();
            for (int i = 0; i < arrayOne.Count; i++)
            {
                // An element that is not a JObject becomes null here; its lookup in the comparer
                // then fails, and it sorts as 0.
                allRecords.Add(arrayOne[i] as JObject);
            }

            allRecords.Sort((recordOne, recordTwo) =>
            {
                int lowestReplayNumOfRecordTwo = 0;
                // If a record's number cannot be read, the error is logged and the record sorts as
                // if its number were 0.
                try
                {
                    lowestReplayNumOfRecordTwo = LowestReplaySequenceNumberOfHierarchy(recordTwo);
                }
                catch (Exception e)
                {
                    KSSyncLogger.Instance.LogError(e.ToString());
                }

                int lowestReplayNumOfRecordOne = 0;
                try
                {
                    lowestReplayNumOfRecordOne = LowestReplaySequenceNumberOfHierarchy(recordOne);
                }
                catch (Exception e)
                {
                    KSSyncLogger.Instance.LogDebug(e.ToString());
                }

                // A negative result puts recordOne first, so the sort is ascending. List.Sort is
                // not stable, so records with equal numbers can change their relative order.
                return lowestReplayNumOfRecordOne - lowestReplayNumOfRecordTwo;
            });

            // Convert the record format back to JArray
            JArray sortedRecords = new JArray();

            for (int i = 0; i < allRecords.Count; i++)
            {
                sortedRecords.Add(allRecords[i]);
            }

            return sortedRecords;
        }

        /// <summary>
        /// Returns "_metadata.rowId" when it is set. When rowId is -1, the method looks up the
        /// related child object names and recurses into each child array, returning the smallest
        /// number found. For example, a parent at -1 with children {rowId 9} and {rowId -1 with a
        /// grandchild at 4} gives 4. When there are no related names, or every child array is
        /// empty, the result is int.MaxValue, so such a record sorts last.
        /// </summary>
        internal static int LowestReplaySequenceNumberOfHierarchy(JObject hierarchicalRecordJson)
        {
            int lowestReplaySequenceNumber = 0;
            JObject metadataObject = hierarchicalRecordJson.Value<JObject>("_metadata");
            lowestReplaySequenceNumber = metadataObject.Value<int>("rowId");

            if (lowestReplaySequenceNumber == -1)
            {
                // A temporary KSSDKObject is built from the record's "object" name only so that
                // the related object names can be looked up.
                string[] childObjectNames = KSMetadataUtils.GetRelatedObjectNameList(
                    new KSSDKObject(metadataObject.Value<string>("object"),
                                        true,
                                        "lordevel_unnamed",
                                        ""));
                int minRowId = int.MaxValue;
                foreach (string childObjName in childObjectNames)
                {
                    // Each related name must be present on the record as an array property,
                    // because Count is read without a null check.
                    JArray recordsForChildObj = hierarchicalRecordJson.Value<JArray>(childObjName);
                    int lowestRecord = int.MaxValue;
                    if (recordsForChildObj.Count > 0)
                    {
                        for (int j = 0; j < recordsForChildObj.Count; j++)
                        {
                            int record = LowestReplaySequenceNumberOfHierarchy(recordsForChildObj[j] as JObject);
                            if (record < lowestRecord)
                            {
                                lowestRecord = record;
                            }
                        }
                    }

                    if (lowestRecord < minRowId)
                    {
                        minRowId = lowestRecord;
                    }
                }

                return minRowId;
            }

            return lowestReplaySequenceNumber;
        }
    }
}
