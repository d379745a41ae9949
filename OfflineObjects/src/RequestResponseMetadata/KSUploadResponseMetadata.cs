/*
 * Holds the counts from an upload response's metadata. The status and error members are fixed at
 * zero or an empty string; only the timestamp and the four counts change, and only through
 * SetValueForKey.
 */
using System;
using Newtonsoft.Json.Linq;
using OfflineObjects.Interfaces.Metadata;

namespace OfflineObjects.RequestResponseMetadata
{
    class KSUploadResponseMetadata : IUploadResponseMetadata
    {

        internal override int OpStatus { get => 0; }
        internal override int HTTPStatusCode { get => 0; }
        internal override int ErrorCode { get => 0; }
        internal override string ErrorMessage { get => string.Empty; }


        internal override String Timestamp { get; set; }
        internal override int ProcessCount { get; set; }
        internal override int FailureCount { get; set; }
        internal override int SuccessCount { get; set; }
        internal override int RecordCount { get; set; }

        /// <summary>
        /// Acts only when the key equals "metadata", ignoring case, and the value is a JObject; any
        /// other call changes nothing. Each field missing from the JSON becomes an empty string or
        /// 0, so a partial metadata object still overwrites all five values.
        /// </summary>
        public void SetValueForKey(string key, Object obj)
        {
            if (key.Equals("metadata", System.StringComparison.OrdinalIgnoreCase) && obj is JObject)
            {
                var metaDataJson = obj as JObject;

                var fieldValue = metaDataJson.GetValue("timestamp");
                Timestamp = fieldValue == null ? String.Empty : fieldValue.Value<String>();

                fieldValue = metaDataJson.GetValue("processCount");
                ProcessCount = (fieldValue == null) ? 0 : fieldValue.Value<int>();

                fieldValue = metaDataJson.GetValue("failureCount");
                FailureCount = (fieldValue == null) ? 0 : fieldValue.Value<int>();

                fieldValue = metaDataJson.GetValue("successCount");
                SuccessCount = (fieldValue == null) ? 0 : fieldValue.Value<int>();

                fieldValue = metaDataJson.GetValue("recordCount");
                RecordCount = (fieldValue == null) ? 0 : fieldValue.Value<int>();
            }
           return;
        }
    }
}
