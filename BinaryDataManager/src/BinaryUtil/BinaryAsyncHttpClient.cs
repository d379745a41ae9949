using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using Framework;
using BinaryDataManager.Misc;
using Windows.Data.Json;
using BinaryDataManager.BinaryUtil;

#if ENFORCE_WINDOWS_WP8_1_RESTRICTION
using System.Windows.Threading;
#endif
namespace BinaryDataManager.Util
{
    partial class BinaryAsyncHttpClient
    {
        private static BinaryAsyncHttpClient binaryAsyncHttpClient;
        private HttpClient Client;
        protected HttpBaseProtocolFilter Filter;
        protected CancellationTokenSource Cancellationtokensource;
        private HttpRequestMessage RequestMessage;
        public HttpResponseMessage ResponseMessage;
        public BinaryAsyncHttpClient()
        {
            this.Filter = new HttpBaseProtocolFilter();
            this.Filter.AllowUI = false;
            this.Filter.AllowAutoRedirect = false;
            SetTimeout(180000);
        }
        public static BinaryAsyncHttpClient getInstance() //Singleton pattern
        {
            if (binaryAsyncHttpClient == null)
                binaryAsyncHttpClient = new BinaryAsyncHttpClient();
            return binaryAsyncHttpClient;
        }

        protected void BuildErrors(System.Exception ex)
        {

            if (ex is TaskCanceledException)
            {
                BinaryLogger.getSharedInstance.LogDebug("TaskCanceledException");
                BinaryLogger.getSharedInstance.LogDebug("StatusCode " + ((int)Windows.Web.WebErrorStatus.ConnectionAborted));
                BinaryLogger.getSharedInstance.LogDebug("StatusText " + (Windows.Web.WebErrorStatus.ConnectionAborted).ToString());

            }
            else
            {
                BinaryLogger.getSharedInstance.LogDebug("StatusCode " + (Windows.Web.WebError.GetStatus(ex.GetBaseException().HResult))
                                );
            }

        }

        public void SetTimeout(int seconds)
        {

            if (seconds > 0)
            {



                timeout = seconds;
            }

        }

        public void CreateRequest(String url, String requestMethod, Dictionary<string, object> UserData = null)
        {
            RequestMessage = new HttpRequestMessage(new HttpMethod(requestMethod.ToUpper()), new Uri(url));
            Client = new HttpClient(Filter);

            switch (requestMethod.ToLower())
            {
                case "post":
                    RequestMessage.Content = new HttpFormUrlEncodedContent(new List<KeyValuePair<string, string>>());

                    break;
            }
        }
        public void CreatePostRequest(global::BinaryUtil.Job job)
        {
            RequestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(job.getUrl()));
            Client = new HttpClient(Filter);

            if (job.getHeaders() != null && job.getHeaders().Count() != 0)
            {
                foreach (var entry in job.getHeaders())
                    BinaryLogger.getSharedInstance.LogInfo("BINARY [lordevel.sync.pollingThread.post] Adding headers with key :" + entry.Key + " with value:" + "****");

                SetHeaders(job.getHeaders());
            }
            Dictionary<string, string> formData = ExtractData(job.getPayload(), job);
            // No params means the job was reported to the error callback instead.
            if (formData == null)
            {
                return;
            }
            SetFormData(formData);
            SendRequest();
            // A job is refused by a status other than 2xx or by an answer {"d":{"error":true,...}}.
            string answer = System.Text.Encoding.UTF8.GetString(GetResponse());
            bool refused = GetStatusCode() / 100 != 2;
            try
            {
                refused = refused || JsonObject.Parse(answer).GetNamedObject("d").GetNamedBoolean("error");
            }
            catch (System.Exception)
            {
                // An answer without d.error refuses nothing.
            }
            Dictionary<string, string> raw_json = new Dictionary<string, string>();
            raw_json.Add("blobid", job.getBlobid());
            raw_json.Add("requestState", job.getReqState());
            raw_json.Add("statusCode", GetStatusCode().ToString());
            if (refused)
            {
                raw_json.Add("errorResponse", answer);
            }
            IJSFunction universalCallback = refused ? RegisteredCallbackUtility.getUniversalErrorCallbackHandler() : RegisteredCallbackUtility.getUniversalSucessCallbackHandler();
            if (universalCallback != null)
            {
                universalCallback.doExecuteClosure(new object[] { raw_json }, false);
            }
        }
        public Dictionary<string, string> ExtractData(Dictionary<string, object> payload, global::BinaryUtil.Job job)
        {
            Dictionary<string, string> prepareParams = new Dictionary<string, string>();
            foreach (var key in payload)
            {
                try
                {
                    BinaryLogger.getSharedInstance.LogTrace("BINARY **************************************************");
                    BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.post] Adding params with key :" + key.Key);
                    BinaryLogger.getSharedInstance.LogTrace("BINARY  with value:" + key.Value);
                    if (key.Value is LuaTable)
                    {

                        BinaryLogger.getSharedInstance.LogInfo("BINARY it is luatable");
                        LuaTable jsonObject = key.Value as LuaTable;
                        object[] multiArgTable = new object[1];
                        Dictionary<string, string> raw_json = new Dictionary<string, string>();
                        raw_json.Add("blobid", job.getBlobid());
                        raw_json.Add("requestState", job.getReqState());
                        raw_json.Add("statusCode", "0");
                        BinaryLogger.getSharedInstance.LogInfo("BINARY job request state" + job.getReqState() + " payload " + job.getPayload());

                        if (!job.getIsDownload())
                        {
                            JsonObject innerJson = new JsonObject();

                            LuaTable outer = jsonObject["d"] as LuaTable;
                            LuaTable syncObjects = outer["syncobjects"] as LuaTable;

                            LuaTable innerFile = syncObjects[0] as LuaTable;
                            if (job.getReqState().Equals("74"))
                            {
                                BinaryLogger.getSharedInstance.LogTrace("BINARY ##### inside upload flow ########################### ");

                                string filePath = innerFile["filePath"]?.ToString();
                                if (filePath == null)
                                {

                                    LuaTable fileInfo = new LuaTable();
                                    fileInfo.setTable("errorMessage", "filePath param Not send in the upload request");

                                    raw_json.Add("errorResponse", fileInfo.ToString());

                                    multiArgTable[0] = raw_json;

                                    IJSFunction universalErrorCallback = RegisteredCallbackUtility.getUniversalErrorCallbackHandler();
                                    if (universalErrorCallback == null)
                                    {
                                        BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.post] Universal error callback is not registered for getNextjob handler");
                                        return null;
                                    }

                                    BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.post] Universal error callback is invoking with results:" + raw_json.ToString());
                                    universalErrorCallback.doExecuteClosure(multiArgTable, false);

                                    return null;
                                }
                                innerFile.setTable("filePath", filePath.Replace('\\', '/'));
                                BinaryLogger.getSharedInstance.LogDebug("BINARY Filepath received is " + filePath);
                                string base64String = BlobStoreUtil.GetBase64FromFile(filePath);
                                BinaryLogger.getSharedInstance.LogDebug("BINARY Base64 in filePath " + filePath + " is " + base64String);

                                if (base64String.Length == 0)
                                {
                                    LuaTable fileInfo = new LuaTable();

                                    fileInfo.setTable("errorMessage", "No content found in the file / file doesnot exists..");
                                    raw_json.Add("errorResponse", fileInfo.ToString());
                                    multiArgTable[0] = raw_json;
                                    IJSFunction universalErrorCallback = RegisteredCallbackUtility.getUniversalErrorCallbackHandler();
                                    if (universalErrorCallback == null)
                                    {
                                        BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.post] Universal error callback is not registered for getNextjob handler");
                                        return null;
                                    }

                                    BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.post] Universal error callback is invoking with results:");
                                    universalErrorCallback.doExecuteClosure(multiArgTable, false);

                                    return null;
                                }

                                innerFile.setTable(job.getImageColumnName(), base64String);
                                innerFile.Remove("filePath");
                                syncObjects.setTable(0, innerFile);
                                outer.setTable("syncobjects", syncObjects);
                                jsonObject.setTable("d", outer);
                            }
                            else
                            {
                                BinaryLogger.getSharedInstance.LogTrace("BINARY ##### inside delete flow ########################### ");
                                innerFile.setTable(job.getImageColumnName(), "");
                                syncObjects.setTable(0, innerFile);
                                outer.setTable("syncobjects", syncObjects);
                                jsonObject.setTable("d", outer);

                            }

                        }

                        BinaryLogger.getSharedInstance.LogTrace("BINARY json after converting from hashmap" + jsonObject.ToString());

                        prepareParams.Add(key.Key, BaseAPI.LuaTableToJSON(jsonObject));
                    }
                    else
                    {
                        prepareParams.Add(key.Key.ToString(), key.Value.ToString());
                    }
                }
                catch (System.Exception ex)
                {
                    BinaryLogger.getSharedInstance.LogError("BINARY [lordevel.sync.pollingThread.post] Exception occured while preparing params for blob id:" + job.getBlobid() + " with exception :" + ex.ToString());
                }
            }
            return prepareParams;


        }
        public void SetFormData(Dictionary<string, string> data)
        {
            RequestMessage.Content = new HttpFormUrlEncodedContent(data);
            RequestMessage.Content.Headers.Remove("Content-Type");
            RequestMessage.Content.Headers.TryAppendWithoutValidation("Content-Type", "application/json; charset=utf-8");
        }
        public void SetHeaders(Dictionary<string, string> headers)
        {
            foreach (var header in headers)
            {
                SetHeaders(header.Key, header.Value);
            }
        }
        public void SetContentHeaders(Dictionary<string, String> headers)
        {
            foreach (var header in headers)
            {
                SetContentHeaders(header.Key, header.Value);
            }
        }
        public void SetHeaders(string Key, string Value)
        {

            RequestMessage.Headers.TryAppendWithoutValidation(Key, Value);
        }
        public void SetContentHeaders(string Key, string Value)
        {
            RequestMessage.Content.Headers.TryAppendWithoutValidation(Key, Value);

        }

        /// <summary>
        /// method to set timeout of the call (in milliseconds)
        /// </summary>
        /// <param name="timeout">timeout in milliseconds</param>
        public void SetNetworkTimeout(int timeout)
        {
            SetTimeout(timeout);
        }


        public void SendRequest()
        {

            try
            {

                Cancellationtokensource = new CancellationTokenSource(timeout);
                ResponseMessage = Client.SendRequestAsync(RequestMessage).AsTask(Cancellationtokensource.Token).Result;
            }
            catch (System.Exception ex)
            {
                BuildErrors(ex);
                ResponseMessage = new HttpResponseMessage(HttpStatusCode.None);
                ResponseMessage.ReasonPhrase = ex.GetBaseException().Message;
            }
        }




    }

}
