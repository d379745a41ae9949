/*
 * Shared string constants for the binary job code: keys for job and request fields, keys for
 * server response and error payloads, request-type names, and three status codes for operations in
 * progress.
 */
namespace BinaryDataManager.BinaryUtil
{
    public class OnDemandUtilityConstants
    {
       public const string TAG = "BINARY" ;
        public const string JOB_URL = "url";
        public const string JOB_BLOBID = "blobid";
        public const string JOB_BLOBNAME = "blobname" ;
        public const string JOB_HTTP_HEADERS = "httpheaders";
        public const string JOB_HTTP_PARAMS = "params";
        public const string REQUEST_STATE = "requestState";
        /// <summary>
        /// The server response key and the client request key are both "d".
        /// </summary>
        public const string SERVER_RESPONSE_D = "d";
        public const string CLIENT_REQUEST_D = "d";
        public const string SERVER_ERROR = "error";
        public const string STATUS_CODE = "statusCode";
        public const string FILE_PATH = "filePath";
        public const string SERVER_RESPONSE_RESULTS = "results";
        public const string ERROR_RESPONSE = "errorResponse";
        public const string REQUEST_TYPE = "requestType";
        public const string UPLOAD_REQUEST = "uploadrequest";
        public const string SYNC_OBJECTS = "syncobjects";
        public const string NETWORK_TIMEOUT = "networktimeout";

        /// <summary>
        /// These status codes are strings, so they must be compared as strings and not as integers.
        /// </summary>
        public const string DOWNLOAD_IN_PROGRESS = "64";
        public const string UPLOAD_IN_PROGRESS = "74";
        public const string DELETE_IN_PROGRESS = "202";
    }
}
