/*
 * Builds an upload request as a Json.NET JObject and reports whether there are records to upload.
 */
using Newtonsoft.Json.Linq;

namespace OfflineObjects.Interfaces.PayloadBuilders
{
    interface IUploadRequestBuilder
    {
        JObject GetUploadRequestJson();
        bool AreThereRecordsToUpload();
    }
}
