/*
 * Keeps application table rows linked to entries in konysyncBLOBSTOREMANAGER, which record each
 * binary's state, size and local path. A row points at its binary through a blobref_<column>
 * column. getBlobRef returns -1 when no row matches the key, 0 when the column is null or the text
 * NULL, and otherwise the blob id. The public methods open a DatabaseHandler, pass its connection
 * to the static helpers and close it in finally. Each select made here is followed by disposing
 * the statement and releasing SQLiteUtil.mutex.
 */
using SQLitePCL;
using System.Collections.Generic;
using BinaryDataManager.Util;
using BinaryDataManager.Exception;
using BinaryDataManager.Constants;
using System;
using System.IO;
using BinaryDataManager.Misc;

namespace BinaryDataManager.Manager
{
    public class DownloadTaskUtil
    {

        /// <summary>
        /// Opens its own connection, selects the blob row whose id equals blobId and returns
        /// getBinaryMetadata's dictionary, which is empty for an unknown id. Only
        /// BinaryDataException is rewrapped as CODE_SQLITE_EXECUTE_FAILED with blobId attached;
        /// other exceptions pass through unchanged, and the database is closed either way.
        /// </summary>
        public static Dictionary<string, string> getMetadataForBinaryDownload(string dbname, string blobId)
        {
            DatabaseHandler db = null;
            try
            {
                db = new DatabaseHandler(dbname);
                SQLiteConnection con = db.getConnection();
                Dictionary<string, string> whereClause = new Dictionary<string, string>();
                whereClause.Add("id", blobId);
                return getBinaryMetadata(con, whereClause);
            }
            catch (BinaryDataException dest)
            {
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                  BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, dest, blobId);
            }
            finally
            {
                if(db != null)
                    db.close();
            }
        }

        /// <summary>
        /// Fills filePath, fileSize and state from the selected blob row. It adds
        /// TotalBytesDownloaded, which is the file's current size on disk unless the record is
        /// DELETE_ACCEPTED; then it is "0" and the file is not read. When no row matches, the
        /// dictionary comes back empty, so callers must check keys before indexing it.
        /// </summary>
        static Dictionary<string, string> getBinaryMetadata(SQLiteConnection sqlite, Dictionary<string, string> whereClause)
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>();
            SQLiteStatement statement = SQLiteUtil.ExecuteSelect(sqlite,
                                        "konysyncBLOBSTOREMANAGER", null, whereClause);
            if (statement.DataCount != 0)
            {
                /* populate metadata from select query */
                metadata.Add("filePath", statement["localPath"]?.ToString());
                metadata.Add("fileSize", statement["size"]?.ToString());
                metadata.Add("state", statement["state"]?.ToString());
                // The escaped copy stays local and is collapsed again before FileHandler sees it.
                // For example, C:\data\f.bin becomes C:\\data\\f.bin and then C:\data\f.bin again,
                // while metadata keeps the stored value unchanged.
                string filePath = metadata["filePath"]?.ToString().Replace("\\", "\\\\"); // on windows environment we should escape backslashes
                if (Convert.ToInt32(metadata["state"]) == BinaryConstants.DELETE_ACCEPTED)
                {
                    metadata.Add("TotalBytesDownloaded", "0");

                }
                else
                {
                    long fileSize = new FileHandler(filePath.Replace("\\\\", "\\")).getFileSize();
                    metadata.Add("TotalBytesDownloaded", fileSize.ToString());
                }
            }
            
            // Runs on both the empty and the found path, and only after the file size has been
            // read.
            statement.Dispose();
            SQLiteUtil.mutex.ReleaseMutex();
            return metadata;
        }
        
        /// <summary>
        /// Clears the blobref_&lt;column&gt; link in tableName for rows pointing at blobId and, when
        /// exactly one row was updated, deletes the blob row. Returns the delete count, otherwise 0.
        /// </summary>
        public static int clearBinaryMetadata(string dbname, string tableName, string binaryColumnName, string blobId)
        {
            DatabaseHandler db = null;
            SQLiteConnection con = null;
            try
            {
                db = new DatabaseHandler(dbname);
                con = db.getConnection();
                Dictionary<string, string> whereClause = new Dictionary<string, string>();
                whereClause.Add(String.Format("blobref_{0}", binaryColumnName), blobId);
                
                Dictionary<string, string> valuesToBeUpdated = new Dictionary<string, string>();
                // getBlobRef treats a null value and the text NULL alike as no binary, so after
                // this update the row reads back as blobRef 0.
                valuesToBeUpdated.Add(String.Format("blobref_{0}", binaryColumnName), "NULL");

                int result = SQLiteUtil.ExecuteUpdate(con, tableName, valuesToBeUpdated, whereClause);
                if (result == 1)
                {
                    Dictionary<string, string> blobStoreWhereClause = new Dictionary<string, string>();
                    blobStoreWhereClause.Add("id", blobId); 
                    return SQLiteUtil.ExecuteDelete(con, "konysyncBLOBSTOREMANAGER", blobStoreWhereClause);
                }
                else return 0;
                
            }
            catch (System.Exception e)
            {
                // Any exception from the update or the delete is reported as
                // CODE_SQLITE_EXECUTE_FAILED carrying blobId.
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                  BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e, blobId);
            }
            finally
            {
                if (db != null)
                    db.close();
            }
        }

        /// <summary>
        /// Resolves a row's stored binary path in two database sessions. The first reads
        /// blobref_&lt;binaryColumnName&gt; for the row keyed by primaryKeyTable and is closed
        /// before getMetadataForBinaryDownload opens the second to read the blob row. The path is
        /// returned only when the blob state is FILE_AVAILABLE; other outcomes throw.
        /// </summary>
        public static string getFilePathForBinary(string databaseName, string tableName, string binaryColumnName, Dictionary<string, string> primaryKeyTable)
        {
            string filePath = null;
            int blobRef = -1;
            DatabaseHandler db = null;
            try
            {
                db = new DatabaseHandler(databaseName);
                
                //Create SQLiteConnection Object
                blobRef = getBlobRef(db.getConnection(), tableName, binaryColumnName, primaryKeyTable);
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogWarning(string.Concat("[DownloadTaskUtil getFilePathForBinary] SQLiteException thrown ", e));
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                          BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e, null);
            }
            finally
            {
                if (db != null)
                    db.close();
            }
            BinaryLogger.getSharedInstance.LogInfo(string.Concat("[DownloadTaskUtil getFilePathForBinary] blobRef received ", blobRef));
            // -1 means no row matched primaryKeyTable, and the message appends the key dictionary.
            if (blobRef == -1)
            {
                BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil getFilePathForBinary] blobref = -1 throwing exception record doesn't exist");
                throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST,
                                                string.Format("{0} - {1}", BinaryErrorConstants.MSG_BINARY_RECORD_DOES_NOT_EXIST, primaryKeyTable));
            }
            // 0 means the row exists but has never been linked to a blob row, so there is no
            // downloaded file to return.
            if (blobRef == 0)
            {
                BinaryLogger.getSharedInstance.LogWarning("[DownloadTaskUtil getFilePathForBinary] blobref = 0 throwing exception binary not downloaded");
                throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION,
                                              string.Format("{0} {1}", BinaryErrorConstants.MSG_INVALID_STATE_FOR_BINARY_OPERATION,
                                              "Binary File Not Downloaded."), blobRef.ToString());
            }
            
            BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil getFilePathForBinary] blobref = ", blobRef, " Checking konysyncBLOBSTOREMANAGER"));
            Dictionary<string, string> binaryMeta = getMetadataForBinaryDownload(databaseName, blobRef.ToString());
            BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil getFilePathForBinary] binaryMeta received for blobref ", blobRef, " is " , binaryMeta));
            // Any other state, such as DOWNLOAD_STARTED or DELETE_ACCEPTED, goes to the else
            // branch, whose message includes the stored state value.
            if (binaryMeta.ContainsKey("filePath") && binaryMeta.ContainsKey("state")
                   && Convert.ToInt32(binaryMeta["state"]) == BinaryConstants.FILE_AVAILABLE)
            {
                
                filePath = binaryMeta["filePath"];
            }
            else
            {
                throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_BINARY_OPERATION,
                                              string.Format("{0} {1}", BinaryErrorConstants.MSG_INVALID_STATE_FOR_BINARY_OPERATION,
                                                  binaryMeta["state"]), blobRef.ToString());
            }
            return filePath;
        }

        /// <summary>
        /// Prepares a row's binary for download on one connection and returns the blob id as a
        /// string. It returns null when no row matches pkTable or the blob insert returns -1. An
        /// unlinked row gets a new DOWNLOAD_NOT_STARTED blob row whose id is written into its
        /// blobref column. An already linked row is reused unless its state is FILE_AVAILABLE or
        /// DOWNLOAD_STARTED.
        /// </summary>
        public static string checkAndCreateDownloadTask(String dbname, string tableName,
            string binaryColumnName, Dictionary<string, string> pkTable)
        {
            DatabaseHandler db = null;
            SQLiteConnection conn = null;
            try
            {
                db = new DatabaseHandler(dbname);
                conn = db.getConnection();
                int blobRef = getBlobRef(conn, tableName, binaryColumnName, pkTable);
                
                string blobID = null;
                 
                if(blobRef== -1)
                {
                    BinaryLogger.getSharedInstance.LogError(string.Concat("[DownloadTaskUtil checkAndCreateDownloadTask] Record doesn't exist in ", tableName, " with pkTable ", pkTable));
                } 
                else if (blobRef == 0)
                {
                    // The new blob row starts with size 0 and an empty localPath, and its insert
                    // id becomes the blob id.
                    long id = createBinaryRecord(conn, tableName, binaryColumnName, BinaryConstants.DOWNLOAD_NOT_STARTED);
                    BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil checkAndCreateDownloadTask] blobId generated ", id));
                    if(id == -1)
                    {
                        BinaryLogger.getSharedInstance.LogError("[DownloadTaskUtil checkAndCreateDownloadTask] error in creating a binary record..");
                    } else
                    {
                       blobRef = (int) id;
                       // The update count is only logged; blobID is returned regardless of it.
                       int result = updateTableWithBlobRef(conn, tableName, binaryColumnName, blobRef, pkTable);
                       BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil checkAndCreateDownloadTask] update table ", tableName, " with blobReference result ", result));
                       blobID = blobRef.ToString();
                    }
                    
                } else
                {
                    blobID = blobRef.ToString();
                    Dictionary<string, string> whereClause = new Dictionary<string, string>();
                    whereClause.Add("id", blobID);
                    int state = getBinaryState(conn, whereClause);
                    BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil checkAndCreateDownloadTask] state for binary record is " , BinaryConstants.states [state]));
                    // Other states, for example DOWNLOAD_NOT_STARTED or DELETE_ACCEPTED, let the
                    // existing blob id be reused and returned.
                    if (state != -1)
                    {
                        if (state == BinaryConstants.FILE_AVAILABLE ||
                                state == BinaryConstants.DOWNLOAD_STARTED)
                        {
                            // A file already present or a download in progress blocks a second
                            // task. This exception is caught by the handler below and reissued
                            // with it passed along.
                            throw new BinaryDataException(BinaryErrorConstants.CODE_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION,
                                    String.Format("{0} {1} for id {2}", BinaryErrorConstants.MSG_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION,
                                            BinaryConstants.states[state], blobID), blobID);
                        }
                    }
                }
                return blobID;
            } catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogError(string.Concat("[DownloadTaskUtil checkAndCreateDownloadTask] SQLiteException thrown ", e));
                // Every failure, including the state check above, leaves as
                // CODE_SQLITE_EXECUTE_FAILED with no blob id.
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                     BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e, null);
            } finally
            {
                if (db != null)
                {
                    db.close();
                }
            }
        }

        /// <summary>
        /// Runs one update in its own database session and returns SQLiteUtil.ExecuteUpdate's
        /// count. Only BinaryDataException is rewrapped; the handler is closed in finally.
        /// </summary>
        static int updateRecordInTable(string dbname, string tableName, Dictionary<string, string> valuesToBeUpdated,
                                       Dictionary<string, string> whereClause)
        {
            DatabaseHandler db = null;
            try
            {
                db = new DatabaseHandler(dbname);
                
                //Create SQLiteConnection Object
                return SQLiteUtil.ExecuteUpdate(db.getConnection(), tableName, valuesToBeUpdated, whereClause);
               
            }
            catch (BinaryDataException e)
            {
                BinaryLogger.getSharedInstance.LogError(string.Concat("[DownloadTaskUtil checkAndCreateDownloadTask] SQLiteException thrown ", e));
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                          BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e, null);
            }
            finally
            {
                if (db != null)
                    db.close();
            }

        }

        /// <summary>
        /// Applies valuesToBeUpdated, for example a new state, size or localPath, to the blob row
        /// with the given id and returns the affected row count.
        /// </summary>
        public static int updateBinaryMetadata(String dbname, string blobId,
            Dictionary<string, string> valuesToBeUpdated)
        {
            string tableName = "konysyncBLOBSTOREMANAGER";
            Dictionary<string, string> keyTable = new Dictionary<string, string>();
            keyTable.Add("id", blobId);
            return updateRecordInTable(dbname, tableName, valuesToBeUpdated, keyTable);
        }

        /// <summary>
        /// Reads the matched blob row's state as an int, or returns -1 when nothing matches. The
        /// statement and mutex are released on both paths.
        /// </summary>
        static int getBinaryState(SQLiteConnection sqlite, Dictionary<string, string> whereClause)
        {
            List<string> columnsToSelect = new List<string>();
            columnsToSelect.Add("state");
            SQLiteStatement statement = SQLiteUtil.ExecuteSelect(sqlite, "konysyncBLOBSTOREMANAGER",
                                                                    columnsToSelect, whereClause);
            if (statement.DataCount != 0)
            {
                int state = Convert.ToInt32(statement["state"]?.ToString());
                statement.Dispose();
                SQLiteUtil.mutex.ReleaseMutex();
                return state;
            }
            statement.Dispose();
            SQLiteUtil.mutex.ReleaseMutex();
            return -1;
        }

        /// <summary>
        /// Inserts a blob row that records which table and column it serves, with size 0 and an
        /// empty localPath. Callers take ExecuteInsert's result as the new id and treat -1 as
        /// failure.
        /// </summary>
        static long createBinaryRecord(SQLiteConnection sqlite, string tableName, string columnName, int state)
        {
            Dictionary<string, string> insertValues = new Dictionary<string, string>();
            insertValues.Add("tableName", tableName);
            insertValues.Add("columnName", columnName);
            insertValues.Add("state", state.ToString());
            insertValues.Add("size", "0");
            insertValues.Add("localPath", "");
            return SQLiteUtil.ExecuteInsert(sqlite, "konysyncBLOBSTOREMANAGER", insertValues);
        }

        /// <summary>
        /// Writes blobRef into blobref_&lt;binaryColumnName&gt; on rows matching pkTable and
        /// returns the update count; for binaryColumnName photo, the column is blobref_photo.
        /// </summary>
        static int updateTableWithBlobRef(SQLiteConnection sqlite, string tableName, string binaryColumnName, int blobRef, Dictionary<string, string> pkTable)
        {
            string blobRefColumn = String.Format("blobref_{0}", binaryColumnName);
            Dictionary<string, string> valuesToBeUpdated = new Dictionary<string, string>();
            valuesToBeUpdated.Add(blobRefColumn, blobRef.ToString());
            return SQLiteUtil.ExecuteUpdate(sqlite, tableName, valuesToBeUpdated, pkTable);
        }

        static int getBlobRef(SQLiteConnection sqlite, string tableName, string binaryColumnName, Dictionary<string, string> pkTable)
        {
            string blobRefColumn = String.Format("blobref_{0}", binaryColumnName);
            List<string> colsToSelect = new List<string>();
            colsToSelect.Add(blobRefColumn);

            SQLiteStatement result = SQLiteUtil.ExecuteSelect(sqlite, tableName, colsToSelect, pkTable);
            if (result.DataCount != 0)
            {
                string blobRef = result[blobRefColumn]?.ToString();
                result.Dispose();
                SQLiteUtil.mutex.ReleaseMutex();
                // A null column and the text NULL written by clearBinaryMetadata both mean no blob
                // yet, so 0 is returned. The statement and mutex are already released, so a
                // failing Convert.ToInt32 leaves neither held.
                if (blobRef == null || blobRef.Equals("NULL"))
                {
                    return 0;
                }
                return Convert.ToInt32(blobRef);
            }
            else
            {
                result.Dispose();
                SQLiteUtil.mutex.ReleaseMutex();
                return -1;
            }
            
        }

        /// <summary>
        /// Marks a row's binary for deletion and returns BlobID, IsFileDeleted and
        /// IsBinaryRecordMarkedForDelete as strings. A missing row throws. An unlinked row gets a
        /// new blob row created directly in DELETE_ACCEPTED and is linked to it. A linked row's
        /// blob record is switched to DELETE_ACCEPTED, keeping its localPath, and its file is
        /// deleted first when the option asks for it.
        /// </summary>
        public static Dictionary<string, object> checkAndDeleteBinaryObject(string databaseName, string tableName,
           string binaryColumnName, Dictionary<string, string> primaryKeyTable, Dictionary<string, object> options)
        {
            DatabaseHandler db = null;
            SQLiteConnection sqlite = null;
            Dictionary<string, object> returnInfo = new Dictionary<string, object>();
            bool shouldDeleteBeforeSyncSession = false;
            // The option defaults to false. Its value goes through ToString and bool.Parse, so
            // true or "True" enables it, while other text throws FormatException before the
            // database is opened.
            if (options.ContainsKey("shouldDeleteBeforeSyncSession"))
            {
                shouldDeleteBeforeSyncSession = bool.Parse(options["shouldDeleteBeforeSyncSession"].ToString());
            }
            int blobId = -1;
            try
            {
                db = new DatabaseHandler(databaseName);
                sqlite = db.getConnection();
                
                blobId = getBlobRef(sqlite, tableName, binaryColumnName, primaryKeyTable);
                if (blobId == -1)
                {
                    BinaryLogger.getSharedInstance.LogWarning(string.Concat("[DownloadTaskUtil checkAndDeleteBinaryObject] Record doesn't exist in ", tableName, " with pkTable ", primaryKeyTable));
                    // The outer handler catches this and reissues it as CODE_SQLITE_EXECUTE_FAILED
                    // with blob id -1.
                    throw new BinaryDataException(BinaryErrorConstants.CODE_BINARY_RECORD_DOES_NOT_EXIST,
                                                  BinaryErrorConstants.MSG_BINARY_RECORD_DOES_NOT_EXIST, blobId.ToString());
                }
                if (blobId == 0)
                {
                    BinaryLogger.getSharedInstance.LogWarning("[DownloadTaskUtil checkAndDeleteBinaryObject] Binary Object doesn't exist. Creating new record ");
                    blobId = (int) createBinaryRecord(sqlite, tableName, binaryColumnName, BinaryConstants.DELETE_ACCEPTED);
                    if (blobId == -1)
                    {
                        throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                                      BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, blobId.ToString());
                    }
                    // The update count is not checked, and the new id is reported regardless.
                    updateTableWithBlobRef(sqlite, tableName, binaryColumnName, blobId, primaryKeyTable);
                    BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil checkAndDeleteBinaryObject] update table ", tableName, " with blobID ", blobId));
                }
                else
                {
                    BinaryLogger.getSharedInstance.LogDebug(string.Concat("[DownloadTaskUtil checkAndDeleteBinaryObject] binary object exists with blod id ", blobId));
                    Dictionary<string, string> keyTable = new Dictionary<string, string>();
                    keyTable.Add("id", blobId.ToString());
                    // filePath is the stored localPath, read before any file is deleted.
                    Dictionary<string, string> binaryMetadata = getBinaryMetadata(sqlite, keyTable);
                    string filePath = binaryMetadata["filePath"];
                    if (shouldDeleteBeforeSyncSession)
                    {
                        BinaryLogger.getSharedInstance.LogDebug("[DownloadTaskUtil checkAndDeleteBinaryObject] deleting the file before sync session at " + filePath);
                        var binaryFile = new FileHandler(filePath);
                        try
                        {
                            binaryFile.DeleteFile();
                        }
                        catch (IOException e)
                        {
                            // Only IOException maps to CODE_FILE_OPERATION_FAILED, and the outer
                            // handler then reissues it as CODE_SQLITE_EXECUTE_FAILED.
                            throw new BinaryDataException(BinaryErrorConstants.CODE_FILE_OPERATION_FAILED, BinaryErrorConstants.MSG_FILE_OPERATION_FAILED, e, blobId.ToString());
                        }
                    }
                    BinaryLogger.getSharedInstance.LogTrace("[DownloadTaskUtil checkAndDeleteBinaryObject] updating the filepath also  " + filePath);
                    Dictionary<string, string> newValue = new Dictionary<string, string>();
                    newValue.Add("state", BinaryConstants.DELETE_ACCEPTED.ToString());
                    // localPath is written back with the value just read, so the record keeps its
                    // path even when the file itself was deleted.
                    newValue.Add("localPath", filePath);

                    Dictionary<string, string> whereClause = new Dictionary<string, string>();
                    whereClause.Add("id", blobId.ToString());
                    SQLiteUtil.ExecuteUpdate(sqlite, "konysyncBLOBSTOREMANAGER", newValue, whereClause);
                }
            }catch (BinaryDataException e )
            {
                // Only BinaryDataException is rewrapped, carrying blobId, which is -1 or the
                // linked id depending on how far the method got; other exceptions propagate.
                throw new BinaryDataException(BinaryErrorConstants.CODE_SQLITE_EXECUTE_FAILED,
                                                   BinaryErrorConstants.MSG_SQLITE_EXECUTE_FAILED, e, blobId.ToString());
            }
            finally
            {
                if (db != null)
                    db.close();
            }
            string blobID = blobId.ToString();
            returnInfo.Add("BlobID", blobID);
            // IsFileDeleted echoes the option as "True" or "False", not a result from DeleteFile.
            // IsBinaryRecordMarkedForDelete is the literal "True".
            returnInfo.Add("IsFileDeleted", shouldDeleteBeforeSyncSession.ToString());
            returnInfo.Add("IsBinaryRecordMarkedForDelete", true.ToString());
            return returnInfo;

        }
    }
}
