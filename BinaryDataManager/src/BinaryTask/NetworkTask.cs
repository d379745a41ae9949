/*
 * Downloads one binary in byte-range chunks and hands each chunk to listeners through the task's
 * output context. Execute reads every parameter from the input context and builds the request URL
 * once, then calls downloadChunk, which sends a GET carrying a Range header and passes the reply
 * to onHttpResponse. A 206 reply adds to the byte count, publishes the chunk and calls
 * downloadChunk again, so every later chunk is fetched by a nested call inside the same Execute. A
 * 200 reply counts as the whole file at once. Pause, cancellation and errors are seen through
 * isTaskInterrupted, which is checked before each request and on each response.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Data.Json;
using BinaryDataManager.Constants;
using BinaryDataManager.Exception;
using BinaryDataManager.Misc;
using BinaryDataManager.Util;
using TaskFramework.Constants;
using CollectionUtility;

namespace BinaryDataManager.BinaryTask
{
    /// <summary>
    /// Runs as a framework task whose State is shared with Pause, Stop and RaiseError, and the
    /// chunk loop reads that State between requests.
    /// </summary>
    public class NetworkTask:TaskFramework.Core.KSTask, OnResponseCallback
    {
        private int chunkSize;

        /// <summary>
        /// Offset of the next byte to request; the input context can set it to resume a download
        /// part way through.
        /// </summary>
        private int totalBytesDownloaded;

        /// <summary>
        /// Zero means the total is not known yet; the Content-Range header of the first 206 reply
        /// fills it in.
        /// </summary>
        private int totalFileSize;

        private string clientID;

        private string sessionID;

        private string url;

        private BinaryAsyncHttpClient httpClient;

        private string blobId;

        private string authKey;
        
        private string scopeName;
        
        private string tableName;

        /// <summary>
        /// Each key and value pair is appended to the URL as a query parameter.
        /// </summary>
        private Dictionary<string, string> pkTable; // important

        /// <summary>
        /// Request headers reused for every chunk; the Range and auth entries are overwritten
        /// before each request instead of the map being rebuilt.
        /// </summary>
        private Dictionary<string, string> headers; // important

        /// <summary>
        /// Set when the server reports the total length as an asterisk, meaning unknown; the loop
        /// then ends only on an empty body.
        /// </summary>
        private bool isAsteriskReceived = false;

        /// <summary>
        /// Volatile so the download loop reads a value that Pause wrote on another thread.
        /// </summary>
        private volatile bool pauseRequested = false;

        public NetworkTask(string name) : base(name)
        {
            this.chunkSize = 1000000; // 1MB
            this.totalBytesDownloaded = 0;
            this.totalFileSize = 0;
        }

        /// <summary>
        /// Only changes State; a request already sent still completes, but isTaskInterrupted makes
        /// onHttpResponse drop its reply and stops any further request.
        /// </summary>
        public override void Stop()
        {
            base.State = TaskState.Cancelled;
        }

        /// <summary>
        /// The chunk loop takes the pause once the request in flight is answered, so a resumed
        /// run never overlaps this one.
        /// </summary>
        public override void Pause()
        {
            pauseRequested = true;
        }

        private void unpackInputContext()
        {
            Dictionary<string,object> inputContext= new Dictionary<string, object>(InputContext); // Make a local copy

            // Convert accepts any numeric boxed type here, while the direct casts below throw
            // InvalidCastException unless the stored object is exactly int, string or
            // Dictionary<string, string>.
            if (inputContext.ContainsKey(BinaryConstants.CHUNK_SIZE))
            {
                this.chunkSize = Convert.ToInt32(inputContext[BinaryConstants.CHUNK_SIZE]);
            }

            if (inputContext.ContainsKey(BinaryConstants.TOTAL_BYTES_DOWNLOADED))
            {
                this.totalBytesDownloaded = (int) inputContext[BinaryConstants.TOTAL_BYTES_DOWNLOADED];
            }
                
            BinaryLogger.getSharedInstance.LogDebug("Starting download for "+this.totalBytesDownloaded);
            
            if (inputContext.ContainsKey(BinaryConstants.TOTAL_FILE_SIZE))
            {
                this.totalFileSize = (int) inputContext[BinaryConstants.TOTAL_FILE_SIZE];
            }
            
            if (inputContext.ContainsKey(BinaryConstants.DOWNLOAD_URL))
            {
                this.url = (string) inputContext[BinaryConstants.DOWNLOAD_URL];
            }
            else
            {
                BinaryLogger.getSharedInstance.LogWarning("Empty URL");
                // The task fails here, so downloadChunk sends no request.
                RaiseError(new BinaryDataException(BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED, BinaryErrorConstants.MSG_BINARY_DOWNLOAD_FAILED + " due to Empty URL"));
            }
            
            if (inputContext.ContainsKey(BinaryConstants.LORDEVEL_AUTH_HEADER))
            {
                this.authKey = inputContext[BinaryConstants.LORDEVEL_AUTH_HEADER].ToString();
            }

            if (inputContext.ContainsKey(BinaryConstants.HEADERS))
            {
                // A missing key, or a conversion that yields null, leaves headers null until the
                // check just below.
                this.headers = BinaryDataManager.FFI.BinaryDataFFI.ConvertLuatableToDictionary(inputContext[BinaryConstants.HEADERS] as Framework.LuaTable);
            }
            
            if (this.headers == null)
            {
                this.headers = new Dictionary<string, string>();
            }

            if (inputContext.ContainsKey(BinaryConstants.BLOB_ID))
            {
                this.blobId = (string) inputContext[BinaryConstants.BLOB_ID];
            }
            // The client is created even when no blob id was supplied, in which case blobId is
            // null.
            this.httpClient = new BinaryAsyncHttpClient(blobId);

            if (inputContext.ContainsKey(BinaryConstants.PRIMARY_KEY_TABLE))
            {
                this.pkTable = (Dictionary<string, string>) inputContext[BinaryConstants.PRIMARY_KEY_TABLE];
            }

            if (inputContext.ContainsKey(BinaryConstants.TABLE_NAME))
            {
                this.tableName = (string) inputContext[BinaryConstants.TABLE_NAME];
            }
            
            if (inputContext.ContainsKey(BinaryConstants.SCOPE_NAME))
            {
                this.scopeName = (string) inputContext[BinaryConstants.SCOPE_NAME];
            }

            if (inputContext.ContainsKey(BinaryConstants.SESSION_ID))
            {
                this.sessionID = inputContext[BinaryConstants.SESSION_ID].ToString();
            }

            if (inputContext.ContainsKey(BinaryConstants.CLIENT_ID))
            {
                this.clientID = inputContext[BinaryConstants.CLIENT_ID].ToString();
            }

            // Must run last, because it reads url, scopeName, tableName, pkTable, clientID and
            // sessionID, which are all set above.
            this.createDownloadBinaryURL();
        }

        /// <summary>
        /// Sends one ranged GET and handles its reply synchronously; on a 206, onHttpResponse calls
        /// back here, so this pair of methods forms the chunk loop.
        /// </summary>
        private void downloadChunk()
        {

            // Stops the loop before a request is sent once a pause, cancel or error has been seen.
            if (isTaskInterrupted())
            {
                BinaryLogger.getSharedInstance.LogWarning("[NetworkTask downloadChunk] State is "+ base.State +". Next request will not be processed for blobId "+ blobId);
                return;
            }
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask downloadChunk] Starting download for the chunk..");
           
            // Both headers are written into the shared map before SetHeaders copies it to the new
            // request, so each chunk carries its own range.
            this.setRangeRequestHeader();
            
            this.setAuthKeyRequestHeader();

            // Create a connection
            this.httpClient.CreateRequest(this.url, "get", null);
            this.httpClient.SetHeaders(this.headers);
            
            // Download the chunk of data
            this.httpClient.SendRequest();
            this.httpClient.GetResponse();
            this.onHttpResponse();
        }
        
        /// <summary>
        /// True as soon as a pause is requested, before State itself changes to Paused.
        /// </summary>
        private bool isTaskInterrupted()
        {
            return pauseRequested || base.State.Equals(TaskState.Paused) || base.State.Equals(TaskState.Cancelled) || base.State.Equals(TaskState.Errored);
        }
        
        
        /// <summary>
        /// With scope S, table T and one key id=5, the base URL gains
        /// "S/T/binary?type=bytes&amp;id=5"; clientid and the session id follow only when they were
        /// given.
        /// </summary>
        private void createDownloadBinaryURL()
        {
            // The base url must already end with a separator, since nothing is inserted between it
            // and the scope name.
            this.url = string.Format("{0}{1}/{2}/binary?type=bytes", url, scopeName, tableName);
            if (this.pkTable != null && pkTable.Count > 0)
            {
                foreach (String pkName in pkTable.Keys)
                {
                    url = string.Format("{0}&{1}={2}", url, pkName, pkTable[pkName]);
                }
            }

            if (clientID != null)
            {
                BinaryLogger.getSharedInstance.LogDebug("[NetworkTask createDownloadBinaryURL] adding client id " + clientID);
                url = string.Format("{0}&{1}={2}", url, "clientid", clientID);
            }

            if (sessionID != null)
            {
                BinaryLogger.getSharedInstance.LogDebug("[NetworkTask createDownloadBinaryURL] adding konysyncsessionid " + sessionID);
                url = string.Format("{0}&{1}={2}", url, "konysyncsessionid", sessionID);
                
            }
            
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask createDownloadBinaryURL] URL formed for binary download " +url);
        }

        /// <summary>
        /// Writes authKey into the shared headers, replacing any earlier value under the same name.
        /// </summary>
        private void setAuthKeyRequestHeader()
        {
            // Add Auth Header
            DictionaryUtil.AddOrUpdateDictionary<string,string>(headers, BinaryConstants.LORDEVEL_AUTH_HEADER, authKey);
        }

        /// <summary>
        /// Requests the next window of chunkSize bytes; with chunkSize 0 or less, no Range header
        /// is set by this method.
        /// </summary>
        private void setRangeRequestHeader()
        {
            if (this.chunkSize > 0)
            {
                var startByte = this.totalBytesDownloaded;
                // The range is inclusive, so with chunkSize 1000000 and nothing downloaded yet,
                // the request asks for bytes 0 to 999999.
                var endByte = this.totalBytesDownloaded + this.chunkSize - 1;
                if (totalFileSize > 0)
                {
                    // Clamps the last chunk: with totalFileSize 1500000 and 1000000 bytes already
                    // downloaded, endByte 1999999 becomes 1499999.
                    if (endByte > totalFileSize)
                    {
                        endByte = totalFileSize-1;
                    }
                }
                BinaryLogger.getSharedInstance.LogDebug("Setting range request header to startByte "+ startByte+ " - "+ endByte);
                DictionaryUtil.AddOrUpdateDictionary<string, string>(this.headers, BinaryConstants.RANGE_HEADER, string.Format(BinaryConstants.RANGE_HEADER_VALUE, startByte, endByte));
            }
        }

        public override void Execute()
        { 
            BinaryLogger.getSharedInstance.LogTrace("unpack Input Context..");
            this.unpackInputContext();
            this.downloadChunk();
            // A pause asked for while a chunk was in flight is reported once that chunk is done.
            if (pauseRequested && State == TaskState.Started)
            {
                pauseRequested = false;
                base.Pause();
            }
        }

        /// <summary>
        /// Returns an exception only when the body parses as JSON with a "d" object whose "error"
        /// flag is true; any other body yields null.
        /// </summary>
        private BinaryDataException isErrorResponse(string s)
        {
            BinaryDataException binaryDataException=null;
            try
            {
                var jsonObject = JsonObject.Parse(s);
                var dResponse = jsonObject.GetNamedObject("d");
                if (dResponse == null)
                {
                    return null;
                }

                // The error's mfcode and msg strings are folded into the message together with the
                // blob id.
                if (dResponse.GetNamedBoolean("error"))
                {
                    binaryDataException = new BinaryDataException(BinaryErrorConstants.CODE_BINARY_DOWNLOAD_FAILED,string.Format("{0} due to mfcode - {1} - {2}",BinaryErrorConstants.MSG_BINARY_DOWNLOAD_FAILED,
                        dResponse.GetNamedString("mfcode"),dResponse.GetNamedString("msg")),this.blobId);
                }
            }
            catch (System.Exception e)
            {
                //Failed to find error
                BinaryLogger.getSharedInstance.LogDebug(e.StackTrace);
            }
            // Any failure while parsing or reading a field was caught above and leaves this null,
            // so a malformed body is not reported as an error.
            return binaryDataException;
        }
        
        private void updateDownloadedBytes(int downloadedBytes)
        {
            this.totalBytesDownloaded = totalBytesDownloaded + downloadedBytes;
            BinaryLogger.getSharedInstance.LogInfo("[NetworkTask] totalBytesDownloaded updated to " + totalBytesDownloaded);
        }

        /// <summary>
        /// Reads the total length from the part after '/' in Content-Range; the headers parameter
        /// goes unused, because the value comes from the client.
        /// </summary>
        private void populateFileSizeFromHttpResponse(Dictionary<string,string> headers)
        {
            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask] Populate file size from Http Response..");

            // Without this header the loop cannot know when to stop, so the task fails instead of
            // guessing.
            string contentRange = this.httpClient.getResponseHeader("Content-Range");
            if (contentRange == null)
            {
                BinaryDataException ex=new BinaryDataException(BinaryErrorConstants.CODE_CONTENT_RANGE_NOT_RECEIVED,BinaryErrorConstants.MSG_CONTENT_RANGE_NOT_RECEIVED, blobId);
                this.RaiseError(ex);
                return;
            }
            // For "bytes 0-999999/2500000" the part after '/' is "2500000".
            var rangeSplit = contentRange.Substring(contentRange.IndexOf('/') + 1);
            if (rangeSplit.Equals(BinaryConstants.ASTERISK))
            {
                this.isAsteriskReceived = true;
                BinaryLogger.getSharedInstance.LogTrace("[NetworkTask] -> Asterisk Received in Content-Range");
            }
            else
            {
                // Int32.Parse throws on anything that is neither a number nor the asterisk, and it
                // limits the file size to int range.
                this.totalFileSize = Int32.Parse(rangeSplit);
                BinaryLogger.getSharedInstance.LogTrace("[NetworkTask] Total File Size calculated is " + totalFileSize);
            }
        }

        /// <summary>
        /// Handles the reply of the request that downloadChunk just sent; the status decides
        /// whether the file is finished, continued or failed.
        /// </summary>
        public void onHttpResponse()
        {
           
            // A reply that arrives after a pause, cancel or error is dropped without being
            // published.
            if (isTaskInterrupted())
            {
                BinaryLogger.getSharedInstance.LogWarning("[NetworkTask - onHttpResponse] NetworkTask in " + this.State + " return!");
                return;
            }

            BinaryLogger.getSharedInstance.LogTrace("[NetworkTask onHttpResponse] handling status code " + httpClient.GetStatusCode());

            byte[] responseBody = httpClient.GetResponse();
            int statusCode = this.httpClient.GetStatusCode();
            switch (statusCode)
            {
                // The server sent a full body instead of a range, so that body is taken as the
                // whole file.
                case 200:
                    // Accept Success.
                    var contentType = httpClient.getResponseHeader("content-type");
                    // A JSON body on a 200 is checked for an error payload and is never published
                    // as file data.
                    if (contentType != null && contentType.StartsWith("application/json", StringComparison.CurrentCultureIgnoreCase))
                    {

                        BinaryDataException binaryDataException = isErrorResponse(Encoding.UTF8.GetString(responseBody));
                        if (binaryDataException != null)
                        {
                            BinaryLogger.getSharedInstance.LogError("[NetworkTask - onHttpResponse] -> Exception raised" +
                                                                    binaryDataException);
                            RaiseError(binaryDataException);
                        }
                    }
                    else
                    {
                        // An empty body is an error only for a fresh download; with bytes already
                        // counted it is still published below.
                        if (responseBody != null && responseBody.Length == 0 && totalBytesDownloaded == 0)
                        {
                            BinaryDataException ex = new BinaryDataException(
                                BinaryErrorConstants.CODE_EMPTY_BODY_RECEIVED,
                                string.Format("{0} with status code {1}", BinaryErrorConstants.MSG_EMPTY_BODY_RECEIVED, statusCode), this.blobId);
                            this.RaiseError(ex);
                            return;
                        }

                        // The chunk spans offset 0 to the body length, and TOTAL_FILE_SIZE is set
                        // to that length, because this one body is the entire file.
                        Chunk dataChunk = new Chunk(responseBody, 0,  responseBody.Length);
                        // Each published chunk goes out in a context of its own, so a listener
                        // that reads it late still gets this chunk.
                        outputContext = new Dictionary<string, object>(outputContext);
                        BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] Size of total file downloaded.. "+this.httpClient.GetResponse().Length);

                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "DataChunk", dataChunk);
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "IsDownloadComplete", true);
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, BinaryConstants.TOTAL_FILE_SIZE, responseBody.Length);
                        TaskContextUpdated();

                        BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] - File Download Complete with status code 200!!");
                        this.State = TaskState.Ended;
                    }

                    httpClient.Dispose();
                    break;
                // Each 206 body is published as a chunk at the current offset, and the offset then
                // advances by its length.
                case 206:
                    // Partial Content.
                    if (totalFileSize == 0 && !isAsteriskReceived)
                    {
                        this.populateFileSizeFromHttpResponse(headers);
                    }
                    
                    BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] Size of the chunk data downloaded... "+responseBody.Length);
                    // With 1000000 bytes already counted and a 500000 byte body, the chunk spans
                    // 1000000 to 1500000.
                    Chunk downloadedChunk = new Chunk(responseBody,totalBytesDownloaded,totalBytesDownloaded+responseBody.Length);
                    outputContext = new Dictionary<string, object>(outputContext);
                    
                    DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "DataChunk", downloadedChunk);
                    DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "TotalFileSize", totalFileSize);

                    // An empty partial body marks the end, which is the only stop signal when the
                    // total length is unknown.
                    if (responseBody.Length == 0)
                    {
                        DictionaryUtil.AddOrUpdateDictionary<string, object>(outputContext, "IsDownloadComplete", true);
                    }
            
                    // Counted before TaskContextUpdated so listeners see the new offset, and
                    // before the loop test below, which reads it.
                    this.updateDownloadedBytes(responseBody.Length);
                    this.TaskContextUpdated();
            
                    // For a 2500000 byte file fetched in 1000000 byte chunks, after the third
                    // reply the count reaches 2500000, which is no longer below the total, so the
                    // task ends.
                    if (isAsteriskReceived && responseBody.Length!=0)
                    {
                        BinaryLogger.getSharedInstance.LogInfo("[NetworkTask - onHttpResponse] File not completely downloaded..Calling download Chunk");
                        downloadChunk();
                    }
                    else if (!isAsteriskReceived && totalBytesDownloaded < totalFileSize)
                    {
                        BinaryLogger.getSharedInstance.LogInfo("[NetworkTask - onHttpResponse] File not completely downloaded..Calling download Chunk");
                        downloadChunk();
                    }
                    else
                    {
                        BinaryLogger.getSharedInstance.LogInfo("[NetworkTask - onHttpResponse] File Download Complete..");
                        this.State = TaskState.Ended;
                    }
                    break;

                // Status 0 means no response arrived; the client leaves the failure text in the
                // reason phrase.
                case 0:
                    var reasonPhrase = httpClient.ResponseMessage.ReasonPhrase;
                    BinaryLogger.getSharedInstance.LogDebug("[NetworkTask - onHttpResponse] Status Code 0 -> Throwable error "+ reasonPhrase);
                    var failedToConnectToServerException =new BinaryDataException(BinaryErrorConstants.CODE_FAILED_TO_CONNECT_TO_SERVER,
                        String.Format("{0} {1}", BinaryErrorConstants.MSG_FAILED_TO_CONNECT_TO_SERVER, reasonPhrase), this.blobId);
                    this.RaiseError(failedToConnectToServerException);
                    break;
                // Any other status, for example 404 or 500, fails the task with that status code
                // in its message.
                default:
                    // UnHandled Status.Throw Exception
                    BinaryLogger.getSharedInstance.LogError("[NetworkTask - onHttpResponse] Status Code -> " + statusCode + " Throwable error "+ httpClient.ResponseMessage.ReasonPhrase);
                    var  exceptionWithStatusCode=new BinaryDataException(BinaryErrorConstants.CODE_HTTP_REQUEST_FAILED,
                        String.Format("{0} with status code {1}", BinaryErrorConstants.MSG_HTTP_REQUEST_FAILED, statusCode), this.blobId);
                    this.RaiseError(exceptionWithStatusCode);
                    break;
            }
            
        }
    }
}
