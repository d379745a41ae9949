/*
 * Holds the outcome of downloading one object: opstatus, HTTP status, error message and five
 * record counts. SetValueForKey fills it one key at a time, and its metadata key accepts either a
 * raw JObject or the typed KSMetadataInDownloadResponse. ErrorCode is fixed at 0.
 */
using OfflineObjects.Interfaces.Metadata;
using Newtonsoft.Json.Linq;
using System;
using SDKCommons.CommonUtility;

namespace OfflineObjects.RequestResponseMetadata
{
    internal class KSObjectDownloadResponseMetadata : IBaseResponseMetadata
    {
        private int opStatus;
        internal override int OpStatus => opStatus;

        private int httpStatusCode;
        internal override int HTTPStatusCode => httpStatusCode;

        private string errMsg;
        internal override string ErrorMessage => errMsg;

        internal int RecordCount { get; set; }
        internal int CreatedRecords { get; set; }
        internal int UpdatedRecords { get; set; }
        internal int PartialUpdatedRecords { get; set; }
        internal int DeletedRecords { get; set; }

        internal override int ErrorCode => 0;

        internal void SetValueForKey(string key, object value)
        {
            // Unlike KSDownloadResponseMetadata, a null value is not skipped here; Convert.ToInt32
            // turns null into 0.
            switch (key)
            {
                case "httpStatusCode":
                    httpStatusCode = Convert.ToInt32(value);
                    break;
                case "opstatus":
                    opStatus = Convert.ToInt32(value);
                    break;
                case "errmsg":
                    errMsg = Convert.ToString(value);
                    break;
                case "metadata":
                    // A raw JObject supplies all five counts, each read by
                    // GetRecordValueFromJobject.
                    if (value is JObject)
                    {
                        JObject metadataObject = value as JObject;
                        RecordCount = GetRecordValueFromJobject(metadataObject, "recordCount");
                        CreatedRecords = GetRecordValueFromJobject(metadataObject, "createdRecords");
                        UpdatedRecords = GetRecordValueFromJobject(metadataObject, "updatedRecords");
                        PartialUpdatedRecords = GetRecordValueFromJobject(metadataObject, "partialUpdatedRecords");
                        DeletedRecords = GetRecordValueFromJobject(metadataObject, "deletedRecords");
                    }
                    else if (value is KSMetadataInDownloadResponse)
                    {
                        // The typed metadata has no created or partially updated counts, so those
                        // become 0.
                        KSMetadataInDownloadResponse metadataInResponse = value as KSMetadataInDownloadResponse;
                        RecordCount = metadataInResponse.RecordCount;
                        CreatedRecords = 0;
                        UpdatedRecords = metadataInResponse.UpdatedRecords;
                        PartialUpdatedRecords = 0;
                        DeletedRecords = metadataInResponse.DeletedRecords;
                    }
                    break;
                // Unknown keys leave every field unchanged, and so does a metadata value of any
                // other type.
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads one count by formatting the token as text and converting it, so both the JSON
        /// number 7 and the string "7" yield 7.
        /// </summary>
        private int GetRecordValueFromJobject(JObject metadataObject, string key)
        {
            JToken value;
            metadataObject.TryGetValue(key, out value);
            return Convert.ToInt32($"{value}");
        }
    }
}
