/*
 * Exposes the binary-data manager's operations to a script layer through static entry points. Each
 * public method converts its LuaTable arguments into dictionaries, calls the singleton manager,
 * and passes a lambda that the manager calls with the outcome. That lambda builds a LuaTable and
 * passes it, as a one-element array, to the success or error IJSFunction chosen by the manager's
 * success flag. Exceptions thrown while building a success result or running a script callback are
 * logged and not rethrown. CreateTask reports a BlobID, and the download methods take a blob ID
 * string.
 */
using BinaryDataManager;
using Framework;
using System;
using System.Collections.Generic;
using BinaryDataManager.Manager;
using Framework;
using BinaryDataManager.Misc;

namespace BinaryDataManager.FFI
{
    /// <summary>
    /// Every member is static, so all script calls share the single class-level manager reference
    /// and the three private conversion helpers at the bottom.
    /// </summary>
    public class BinaryDataFFI
    {
        /// <summary>
        /// Set by the static constructor and set again from getInstance() at the start of each
        /// public method, so every call uses whatever instance getInstance returns at that moment.
        /// </summary>
        static Manager.BinaryDataManager binaryDataManager;

        /// <summary>
        /// Runs once before the class is first used, so the field already holds the singleton even
        /// before any public method has assigned it.
        /// </summary>
        static BinaryDataFFI()
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
        }

        /***
        Method to retrieve filePath for LocalFile table corresponding to given tableName, binaryColumnName and pkTableObject
        ***/
        public static void getBinaryDataFilePath(string databaseName, string tableName, string binaryColumnName, Object pkTableObject, IJSFunction successCallback, IJSFunction errorCallback)
        {
            // Fetches the singleton again on every call rather than relying only on the value the
            // static constructor stored.
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            ConvertLuatableToDictionary(pkTableObject as LuaTable);

            // pkTableObject is cast with as, so an argument that is not a LuaTable becomes null,
            // and the converter hands null on to the manager. The lambda receives a success flag,
            // a file path used only on success and an error dictionary used only on failure.
            binaryDataManager.getBinaryDataFilePath(databaseName, tableName, binaryColumnName, ConvertLuatableToDictionary(pkTableObject as LuaTable),
                         (bool success, string filePath, Dictionary<string, object> error) =>
                         {

                             // A new table is made on every call of the lambda, so separate
                             // outcomes never share or overwrite each other's entries.
                             LuaTable resultTable = new LuaTable();
                             Object[] resultObject;

                             if (success)
                             {
                                 try
                                 {
                                     // Each pair of backslashes in the path becomes three before
                                     // the path is stored under FilePath. For example, a path
                                     // containing two adjacent backslashes comes out with three
                                     // there, while a path with only single backslashes passes
                                     // through unchanged.
                                     resultTable.setTable("FilePath", filePath.Replace(@"\\", @"\\\"));
                                     resultObject = new Object[] { resultTable };

                                     // When no success callback was supplied, the table is built
                                     // and then dropped; the script gets nothing and nothing is
                                     // logged.
                                     if (successCallback != null)
                                     {
                                         BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - getBinaryDataFilePath]  invoking successCallback ");
                                         successCallback.doExecuteClosure(resultObject, false);
                                     }
                                 }
                                 catch (System.Exception e)
                                 {
                                     // Reached if filePath is null (Replace throws) or if the
                                     // script closure throws. The exception is only logged, so the
                                     // manager's callback returns normally.
                                     BinaryLogger.getSharedInstance.LogError("[BinaryFFI - getBinaryDataFilePath] Error in invoking successCallback " + e.ToString());
                                 }

                             }
                             else
                             {
                                 // The error dictionary is converted outside the try block, so a
                                 // null error dictionary throws from the converter's foreach and
                                 // propagates out of the manager's callback instead of being
                                 // logged.
                                 resultTable = ConvertDictionaryToLuatable(error);
                                 resultObject = new Object[] { resultTable };

                                 try
                                 {
                                     if (errorCallback != null)
                                     {
                                         BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - getBinaryDataFilePath]  invoking errorCallback ");
                                         errorCallback.doExecuteClosure(resultObject, false);
                                     }
                                 }
                                 catch (System.Exception e)
                                 {
                                     BinaryLogger.getSharedInstance.LogError("[BinaryFFI - getBinaryDataFilePath] Error in invoking errorCallback " + e.ToString());
                                 }


                             }
                         });
            // Nothing is returned to the caller; the outcome reaches the script only through the
            // two callbacks.
            return;



        }

        /***
        Method to Create a task based on the given input
        ***/
        public static void CreateTask(string databaseName, string tableName, string binaryColumnName, Object pkTableObject, Object downloadConfigObject, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // The table is created when CreateTask is called and captured by the lambda below, so
            // the callback fills this same object; on failure the captured variable is pointed at
            // the converted error table instead.
            LuaTable result = new LuaTable();
            Object[] resultObject;

            // The primary-key table is flattened to string keys and values, while the download
            // config keeps its values as objects. Numbers, booleans and nested tables in the
            // config therefore reach the manager with their own types, and nested LuaTables are
            // not converted.
            binaryDataManager.createTask(databaseName, tableName, binaryColumnName, ConvertLuatableToDictionary(pkTableObject as LuaTable), ConvertLuatableToDictionaryObject(downloadConfigObject as LuaTable), (string blobID, bool success, Dictionary<string, object> error) =>
            {
                if (success)
                {
                    try
                    {
                        // On success the script receives a table holding only BlobID.
                        result.setTable("BlobID", blobID);

                        resultObject = new Object[] { result };
                        if (successCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - CreateTask]  invoking successCallback ");
                            successCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - CreateTask] Error in invoking successCallback " + e.ToString());
                    }
                }
                else
                {
                    // As in the other methods, this conversion sits outside the try block, so a
                    // failure while converting is not caught here.
                    result = ConvertDictionaryToLuatable(error);
                    resultObject = new Object[] { result };

                    try
                    {
                        if (errorCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - CreateTask]  invoking errorCallback ");
                            errorCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - CreateTask] Error in invoking errorCallback " + e.ToString());
                    }
                }
                // Exits the lambda only; CreateTask itself has already returned or returns
                // independently of this.
                return;

            });

        }


        /***
        Method to start Download for the given blobId
        ***/

        public static void StartDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();

            // The manager reports the blob ID, a success flag, the downloaded file path and an
            // error dictionary.
            binaryDataManager.startDownload(blobId, (string blobID, bool success, string filePath, Dictionary<string, object> error) =>
            {
                LuaTable resultTable = new LuaTable();
                // BlobID is set before branching, but the failure branch replaces the whole table,
                // so the error callback sees only the keys present in the error dictionary.
                resultTable.setTable("BlobID", blobID);
                Object[] resultObject;

                if (success)
                {
                    try
                    {
                        // Same backslash rewriting as in getBinaryDataFilePath; a null filePath
                        // throws here, is logged by the catch below, and the success callback is
                        // not invoked.
                        resultTable.setTable("FilePath", filePath.Replace(@"\\", @"\\\"));
                        resultObject = new Object[] { resultTable };

                        if (successCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - StartDownload]  invoking successCallback ");
                            successCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - StartDownload] Error in invoking successCallback " + e.ToString());
                    }

                }
                else
                {
                    resultTable = ConvertDictionaryToLuatable(error);
                    resultObject = new Object[] { resultTable };

                    try
                    {
                        if (errorCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - StartDownload]  invoking errorCallback ");
                            errorCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - StartDownload] Error in invoking errorCallback " + e.ToString());
                    }


                }


            });

        }

        /***
        Method to pause Download for the given blobId
        ***/
        public static void PauseDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // Besides the blob ID and flag, the pause callback receives an output dictionary and
            // an error dictionary.
            binaryDataManager.pauseDownload(blobId, (string blobID, bool success, Dictionary<string, object> output, Dictionary<string, object> error) =>
             {
                 LuaTable resultTable = new LuaTable();
                 resultTable.setTable("BlobID", blobID);
                 Object[] resultObject;

                 if (success)
                 {
                     try
                     {
                         // The success result is the table holding only BlobID set above.
                         resultObject = new Object[] { resultTable };

                         if (successCallback != null)
                         {
                             BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - PauseDownload]  invoking successCallback ");
                             successCallback.doExecuteClosure(resultObject, false);
                         }
                     }
                     catch (System.Exception e)
                     {
                         BinaryLogger.getSharedInstance.LogError("[BinaryFFI - PauseDownload] Error in invoking successCallback " + e.ToString());
                     }


                 }
                 else
                 {
                     resultTable = ConvertDictionaryToLuatable(error);
                     resultObject = new Object[] { resultTable };

                     try
                     {
                         if (errorCallback != null)
                         {
                             BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - PauseDownload]  invoking errorCallback ");
                             errorCallback.doExecuteClosure(resultObject, false);
                         }
                     }
                     catch (System.Exception e)
                     {
                         BinaryLogger.getSharedInstance.LogError("[BinaryFFI - PauseDownload] Error in invoking errorCallback " + e.ToString());
                     }


                 }


             });

        }

        /***
        Method to resume Download for the given blobId
        ***/
        public static void ResumeDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();

            // Same result shape as StartDownload: BlobID and a rewritten FilePath on success, the
            // converted error dictionary on failure.
            binaryDataManager.resumeDownload(blobId, (string blobID, bool success, string filePath, Dictionary<string, object> error) =>
            {
                LuaTable resultTable = new LuaTable();
                resultTable.setTable("BlobID", blobID);
                Object[] resultObject;

                if (success)
                {
                    try
                    {
                        resultTable.setTable("FilePath", filePath.Replace(@"\\", @"\\\"));
                        resultObject = new Object[] { resultTable };

                        if (successCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - resumeDownload]  invoking successCallback ");
                            successCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - resumeDownload] Error in invoking successCallback " + e.ToString());
                    }

                }
                else
                {
                    resultTable = ConvertDictionaryToLuatable(error);
                    resultObject = new Object[] { resultTable };

                    try
                    {
                        if (errorCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - resumeDownload]  invoking errorCallback ");
                            errorCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - resumeDownload] Error in invoking errorCallback " + e.ToString());
                    }


                }


            });

        }

        /***
        Method to stop Download for the given blobId
        ***/
        public static void CancelDownload(string blobId, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();

            // CancelDownload forwards to the manager's stopDownload; its callback carries no file
            // path.
            binaryDataManager.stopDownload(blobId, (string blobID, bool success, Dictionary<string, object> error) =>
            {
                LuaTable resultTable = new LuaTable();
                Object[] resultObject;

                if (success)
                {
                    try
                    {
                        // Success delivers an empty table, because nothing was set on it; the
                        // script learns only that the cancel succeeded.
                        resultObject = new Object[] { resultTable };

                        if (successCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - stopDownload]  invoking successCallback ");
                            successCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - stopDownload] Error in invoking successCallback " + e.ToString());
                    }


                }
                else
                {
                    resultTable = ConvertDictionaryToLuatable(error);
                    resultObject = new Object[] { resultTable };

                    try
                    {
                        if (errorCallback != null)
                        {
                            BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - stopDownload]  invoking errorCallback ");
                            errorCallback.doExecuteClosure(resultObject, false);
                        }
                    }
                    catch (System.Exception e)
                    {
                        BinaryLogger.getSharedInstance.LogError("[BinaryFFI - stopDownload] Error in invoking errorCallback " + e.ToString());
                    }


                }


            });

        }

        /***
        Method to clearBinaryDataManagerState
        ***/
        public static void ClearBinaryDataManagerState()
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // Has no callbacks and no try block, so any exception from the manager propagates
            // straight to the script-facing caller.
            binaryDataManager.clearBinaryDataManagerState();
        }

        /***
        Method to Delete Binary Object corresponding to tableName, binaryColumnName and pkTableObject
        ***/
        public static void DeleteBinaryObject(string databaseName, string tableName, string binaryColumnName, Object pkTableObject, Object options, IJSFunction successCallback, IJSFunction errorCallback)
        {
            binaryDataManager = BinaryDataManager.Manager.BinaryDataManager.getInstance();
            // Created at call time and captured by the lambda; both branches replace it with a
            // converted dictionary before it is sent.
            LuaTable resultTable = new LuaTable();
            Object[] resultObject;

            // Options are converted like a download config, keeping their values as objects, while
            // the primary key is flattened to strings.
            binaryDataManager.deleteBinaryObject(databaseName, tableName, binaryColumnName, ConvertLuatableToDictionary(pkTableObject as LuaTable), ConvertLuatableToDictionaryObject(options as LuaTable),
                         (bool success, Dictionary<string, object> outputContext, Dictionary<string, object> error) =>
                         {
                             if (success)
                             {
                                 try
                                 {
                                     // The manager's output context becomes the success result.
                                     // Because this conversion is inside the try block, a null
                                     // outputContext throws, the error is logged, and the success
                                     // callback is skipped.
                                     resultTable = ConvertDictionaryToLuatable(outputContext);
                                     resultObject = new Object[] { resultTable };

                                     if (successCallback != null)
                                     {
                                         BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - DeleteBinaryObject]  invoking successCallback ");
                                         successCallback.doExecuteClosure(resultObject, false);
                                     }
                                 }
                                 catch (System.Exception e)
                                 {
                                     BinaryLogger.getSharedInstance.LogError("[BinaryFFI - DeleteBinaryObject] Error in invoking successCallback " + e.ToString());
                                 }


                             }
                             else
                             {
                                 // On failure the script receives the error dictionary's entries,
                                 // converted outside the try block as in the other methods.
                                 resultTable = ConvertDictionaryToLuatable(error);
                                 resultObject = new Object[] { resultTable };

                                 try
                                 {
                                     if (errorCallback != null)
                                     {
                                         BinaryLogger.getSharedInstance.LogTrace("[BinaryFFI - DeleteBinaryObject]  invoking errorCallback ");
                                         errorCallback.doExecuteClosure(resultObject, false);
                                     }
                                 }
                                 catch (System.Exception e)
                                 {
                                     BinaryLogger.getSharedInstance.LogError("[BinaryFFI - DeleteBinaryObject] Error in invoking errorCallback " + e.ToString());
                                 }


                             }


                         });


        }

        /// <summary>
        /// Walks the dictionary recursively: values that are themselves Dictionary&lt;string,
        /// object&gt; become nested LuaTables, and every other value, including lists, is stored as
        /// is. For example, {"code": 5, "details": {"msg": "x"}} becomes a table with code = 5 and
        /// details = a nested table holding msg = "x". A null dictionary throws from the foreach.
        /// </summary>
        private static LuaTable ConvertDictionaryToLuatable(Dictionary<string, object> dictionary)
        {

            LuaTable luaTable = new LuaTable();
            foreach (KeyValuePair<string, object> kvp in dictionary)
            {
                if (kvp.Value is Dictionary<string, object>)
                {
                    LuaTable valueList = ConvertDictionaryToLuatable(kvp.Value as Dictionary<string, object>);
                    luaTable.setTable(kvp.Key, valueList);

                }
                else
                {
                    luaTable.setTable(kvp.Key, kvp.Value);
                }


            }

            return luaTable;

        }

        /// <summary>
        /// Returns null for a null table; otherwise copies each entry from the table's hash
        /// enumerator, converting both key and value with ToString. Dictionary.Add throws
        /// ArgumentException if two keys give the same string, and a null value throws
        /// NullReferenceException. Marked internal, so other code in the same assembly can call it
        /// as well.
        /// </summary>
        internal static Dictionary<string, string> ConvertLuatableToDictionary(LuaTable luatable)
        {
            if (luatable == null)
            {
                return null;
            }

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            System.Collections.IDictionaryEnumerator hashEnumerator = luatable.getHashEnumerator();

            while (hashEnumerator.MoveNext())
            {
                dictionary.Add(hashEnumerator.Key.ToString(), hashEnumerator.Value.ToString());
            }

            return dictionary;
        }

        /// <summary>
        /// Same walk as ConvertLuatableToDictionary, but values are kept as the original objects
        /// and only keys are stringified, so a nested LuaTable value stays a LuaTable. Null input
        /// returns null, and duplicate stringified keys throw from Add.
        /// </summary>
        private static Dictionary<string, object> ConvertLuatableToDictionaryObject(LuaTable luatable)
        {
            if (luatable == null)
            {
                return null;
            }

            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            System.Collections.IDictionaryEnumerator hashEnumerator = luatable.getHashEnumerator();

            while (hashEnumerator.MoveNext())
            {
                dictionary.Add(hashEnumerator.Key.ToString(), hashEnumerator.Value);
            }

            return dictionary;
        }

    }
}
