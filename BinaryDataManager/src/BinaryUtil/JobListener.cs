/*
 * Turns a batch of job tables from the script layer into Job objects and runs them one by one.
 * listner takes the array table in its first argument, parses each element with createJobFromMap
 * and passes every non-null result to JobManager.processJob. createJobFromMap copies the known
 * keys into the Job: request state, timeout, type, url, blob id and name, headers and params. A
 * missing url or any exception yields null, and that element is skipped while the rest of the
 * batch continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Framework;
using BinaryDataManager.Misc;

namespace BinaryDataManager.BinaryUtil
{
    class JobListener
    {
        /// <summary>
        /// Only jsRawJobs[0] is read, and it must be a LuaTable because the hard cast throws for
        /// any other type. Any further arguments are ignored.
        /// </summary>
        public static void listner(object[] jsRawJobs)
        {
            BinaryLogger.getSharedInstance.LogTrace("BINARY [lordevel.sync.pollingThread.listner] jsRawJobs called " + jsRawJobs.Count());
            LuaTable jsRareceivedJobsBatch = (LuaTable)jsRawJobs[0];
            BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.listner] called actual array job size"+ jsRareceivedJobsBatch.getLength());

            if (jsRareceivedJobsBatch != null && jsRareceivedJobsBatch.getLength() > 0)
            {
                // Elements are read by index from 0 to getLength()-1. A non-table element makes
                // the cast throw and ends the rest of the batch, because the only try/catch is
                // inside createJobFromMap.
                for (int i = 0; i < jsRareceivedJobsBatch.getLength(); i++)
                {
                    global::BinaryUtil.Job onDemandJob = createJobFromMap((LuaTable)jsRareceivedJobsBatch[i]);
                    // A job is skipped when it is null, which createJobFromMap returns when
                    // parsing fails.
                    if (onDemandJob == null)
                    {
                        BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.listner] Invalid job recieved from JS layer, ignoring the job");
                        continue;

                    }
                    else
                    {

                        // processJob blocks until the POST completes and its callback has run, so
                        // the jobs of a batch are sent strictly in order on the shared client.
                        JobManager.processJob(onDemandJob);
                        BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.listner] Processed the job and waking up the thread");

                    }

                }

            }
        }



        /// <summary>
        /// Builds a Job from one script table. Any exception stops parsing and returns null,
        /// so the job is skipped.
        /// </summary>
        static global::BinaryUtil.Job createJobFromMap(LuaTable luaTablejob)
        {
            global::BinaryUtil.Job job =null;
            try
            {
                job = new global::BinaryUtil.Job();

                LuaTable luatable = luaTablejob;
                string temp_val;
                // When a key is absent the else branch logs it and leaves the field at its default.
                if (luatable.hashKeys.Contains("requestState"))
                {
                    BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.listner] Request state is missing in job request");

                    job.setReqState(luatable["requestState"].ToString());

                }
                else
                {
                    BinaryLogger.getSharedInstance.LogWarning("BINARY [lordevel.sync.pollingThread.listner] Request state is missing in job request");
                }
                int tempval = default(int);
                // TryParse leaves tempval at 0 when parsing fails, so "30000" gives 30000 but
                // "abc" gives 0. A 0 later reaches SetTimeout, which ignores values not above 0,
                // so the client keeps its previous timeout. Without the key, the Job keeps its own
                // default.
                if (luatable.hashKeys.Contains("networktimeout"))
                {
                    temp_val = luatable["networktimeout"].ToString();
                    int.TryParse(temp_val, out tempval);
                    job.setNetworkTimeout(tempval);

                }
                if (luatable.hashKeys.Contains("requestType"))
                {
                    // Convert.ToBoolean accepts a bool, a number (non-zero is true) or the strings
                    // True/False in any case. Any other string throws FormatException, and the job
                    // is skipped. A true value makes ExtractData pass table params through without
                    // rewriting them.
                    bool isDownload = Convert.ToBoolean(luatable["requestType"]);
                    job.setIsDownload(isDownload);
                }
                if (luatable.hashKeys.Contains("url"))
                {
                    BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.listner] URL is missing in job request");
                    job.setUrl(luatable["url"].ToString());

                }
                else
                {
                    BinaryLogger.getSharedInstance.LogWarning("BINARY [lordevel.sync.pollingThread.listner] URL is missing in job request");
                    // A job without a URL cannot be sent, so it is skipped.
                    return null;

                }
                if (luatable.hashKeys.Contains("blobid"))
                {
                    BinaryLogger.getSharedInstance.LogDebug("BINARY[lordevel.sync.pollingThread.listner] blobid is job request" + luatable["blobid"]);
                    // The blob id is sent back as blobid in each success or error callback for
                    // this job.
                    job.setBlobid(luatable["blobid"].ToString());

                }
                else
                {
                    tempval = default(int);
                    BinaryLogger.getSharedInstance.LogWarning("BINARY [lordevel.sync.pollingThread.listner] blobid is missing in job request");

                }


                if (luatable.hashKeys.Contains("blobname"))
                {
                    BinaryLogger.getSharedInstance.LogDebug("BINARY [lordevel.sync.pollingThread.listner] blobname is missing in job request");

                    // blobname names the column that ExtractData fills: with the file's Base64
                    // when requestState is "74", and with an empty string otherwise.
                    job.setImageColumnName(luatable["blobname"].ToString());

                }
                else
                {
                    BinaryLogger.getSharedInstance.LogWarning("BINARY [lordevel.sync.pollingThread.listner] blobname is missing in job request");

                }


                // The as cast makes a value that is not a table null. That case gets an empty
                // header dictionary, which CreatePostRequest treats as having no headers.
                Framework.LuaTable metaData = luatable["httpheaders"] as Framework.LuaTable;

                if (metaData == null)
                {
                    BinaryLogger.getSharedInstance.LogWarning("BINARY [lordevel.sync.pollingThread.listner] headers are missing in job request");
                    job.setHeaders(new Dictionary<string, string>());

                }
                else
                {
                    System.Collections.IDictionaryEnumerator h4entry = metaData.getHashEnumerator();
                    Dictionary<string, string> headers_ = new Dictionary<string, string>();
                    while (h4entry.MoveNext())
                    {
                        // Keys and values are stored as strings. Two keys with the same string
                        // form make Add throw, which skips the whole job.
                        headers_.Add(h4entry.Key.ToString(), h4entry.Value.ToString());

                    }
                    job.setHeaders(headers_);
                }

                Framework.LuaTable payload = luatable["params"] as Framework.LuaTable;

                if (payload == null)
                {
                    BinaryLogger.getSharedInstance.LogWarning("BINARY [lordevel.sync.pollingThread.listner] http params are missing in job request");
                    // An empty payload gives ExtractData no entries, so the request is sent with
                    // an empty form body.
                    job.setPayload(new Dictionary<string, Object>() { });

                }
                else
                {
                    // Values are kept as objects rather than strings so that ExtractData can find
                    // a LuaTable value and rewrite its d.syncobjects[0] entry before serialising
                    // it to JSON.
                    System.Collections.IDictionaryEnumerator h4entry = payload.getHashEnumerator();//Getting the iterator or h4 table
                    Dictionary<string, object> headers_ = new Dictionary<string, object>();

                    //getting the key value parir out of H4 table
                    while (h4entry.MoveNext())
                    {
                        headers_.Add(h4entry.Key.ToString(), h4entry.Value);
                    }

                    job.setPayload(headers_);
                }

            }
            catch (System.Exception ex)
            {
                BinaryLogger.getSharedInstance.LogError("BINARY[lordevel.sync.pollingThread.listner] System.Exception occured while parsing the job request with System.Exception is :" + ex.ToString());
                job = null;

            }
            return job;
        }


    }

}
