/*
 * Manages files inside one app-local folder held in a static StorageFolder: renaming, deleting,
 * reading files as Base64 text, writing Base64 text back as bytes, and recreating the folder. The
 * static field is opened or created when the type is first used, the constructor fetches the
 * folder again, and CreateBlobsDir swaps in an empty one, so every method acts on whichever folder
 * was assigned last. WinRT async calls are blocked on with .Result, so nearly all work runs
 * synchronously on the caller's thread. The two list methods wrap the per-file calls and gather
 * their results into LuaTable values for the Lua side.
 */
using BinaryDataManager.Misc;
using Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace BinaryDataManager.BinaryUtil
{
    public class BlobStoreUtil
    {
        /// <summary>
        /// Constructing an instance repoints the shared static folder to the binary subfolder, the
        /// folder it starts at.
        /// </summary>
        public BlobStoreUtil()
        {
            // GetFolderAsync does not create the folder, so if it is missing the .Result throws,
            // wrapped in an AggregateException.
            storagefolder = ApplicationData.Current.LocalFolder.GetFolderAsync(Constants.BinaryConstants.PARENT_DIRECTORY_NAME).AsTask().Result;           
        }

        /// <summary>
        /// OpenIfExists keeps an existing folder and its files, so the first use of the type never
        /// clears stored blobs.
        /// </summary>
        private static StorageFolder storagefolder = ApplicationData.Current.LocalFolder.CreateFolderAsync(Constants.BinaryConstants.PARENT_DIRECTORY_NAME, CreationCollisionOption.OpenIfExists).AsTask().Result;

        /// <summary>
        /// Returns true once the rename completes; any exception is logged and gives false.
        /// RenameAsync with no collision option fails when the target name already exists, which
        /// also ends in false.
        /// </summary>
        public static async Task<bool> RenameFile(string OldFilePath, string NewFilePath)
        {
            try
            {
                // Strips the folder path and its separator to get a name relative to the folder;
                // NewFilePath must start with that folder path.
                await StorageFile.GetFileFromPathAsync(OldFilePath).AsTask().Result.RenameAsync(NewFilePath.Substring(storagefolder.Path.Length).TrimStart('\\', '/'));
                return true;
            }
            catch (Exception.BinaryDataException e)
            {
                BinaryLogger.getSharedInstance.LogError("Failed to rename file: " + OldFilePath + " \nException: " + e);
                return false;
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogError("Failed to rename file: " + OldFilePath + " \nException: " + e);
                return false;
            }

        }

        /// <summary>
        /// Deletes only the files directly in the folder, not subfolders or their contents. Returns
        /// true even when there was nothing to delete, and false only when the folder path does not
        /// exist. Exceptions from File.Delete reach the caller.
        /// </summary>
        public static bool DeleteAllBinaryFiles()
        {
            string binaryFolderPath = storagefolder.Path;
            if (Directory.Exists(binaryFolderPath))
            {
                foreach (string file in Directory.GetFiles(binaryFolderPath))
                {
                    File.Delete(file);
                }
                return true;
            }
            BinaryLogger.getSharedInstance.LogError("Directory not found : " + binaryFolderPath);
            return false;
        }

        /// <summary>
        /// Returns true only when a regular file was deleted; a directory path is logged and gives
        /// false. File.GetAttributes throws for a path that does not exist, so that case ends in an
        /// exception rather than false.
        /// </summary>
        public static bool DeleteBlobFile(string base64filePath)
        {
            System.IO.FileAttributes attr = File.GetAttributes(base64filePath);
            if (attr.HasFlag(System.IO.FileAttributes.Directory))
                BinaryLogger.getSharedInstance.LogError("File path has directory : " + base64filePath);
            else if (File.Exists(base64filePath))
            {
                File.Delete(base64filePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The checks only log; the method then reads the file regardless, so ReadAllBytes throws
        /// for a directory or a missing file. Every 3 bytes become 4 characters: a 5-byte file
        /// gives 8 characters ending in one '='.
        /// </summary>
        public static String GetBase64FromFile(String filePath)
        {
            System.IO.FileAttributes attr = File.GetAttributes(filePath);
            if (attr.HasFlag(System.IO.FileAttributes.Directory))
                BinaryLogger.getSharedInstance.LogError("File path has directory : " + filePath);
            if(!File.Exists(filePath))
                BinaryLogger.getSharedInstance.LogError("File Not found : " + filePath);
            return Convert.ToBase64String(File.ReadAllBytes(filePath));
        }

        /// <summary>
        /// Each entry's ToString() is used as a path and results keep the list's order. A null list
        /// gives an empty table, and one failing path throws out of the whole call.
        /// </summary>
        public static LuaTable GetBase64FromFiles(List<object> filePaths)
        {
            LuaTable luaTable = new LuaTable();            
            if (filePaths != null)
            {
                foreach (var path in filePaths)
                {
                    luaTable.Add(GetBase64FromFile(path.ToString()));
                }
            }
            return luaTable;
        }

        /// <summary>
        /// The table holds the relative names returned by DecodeBase64File, one per input, in
        /// order.
        /// </summary>
        public static LuaTable DecodeBase64Files(List<object> filePaths)
        {
            LuaTable luaTable = new LuaTable();
            if (filePaths != null)
            {
                foreach (var path in filePaths)
                {
                    luaTable.Add(DecodeBase64File(path.ToString()));
                }
            }
            return luaTable;
        }

        /// <summary>
        /// Writes the decoded bytes to fileName in the folder, replacing any existing file.
        /// Failures after the path is built are logged, and the path is still returned. Returns
        /// null only when CreateFileAsync returns null.
        /// </summary>
        public static string SaveBase64File(string fileName, string base64)
        {
            string absFilePath = null; 
            Stream fileStream = null;
            try
            {
                absFilePath = Path.Combine(storagefolder.Path, fileName);
                var file =  storagefolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting).AsTask().Result;
                if (file == null)
                    return null;
                fileStream = file.OpenStreamForWriteAsync().AsAsyncOperation().AsTask().Result;
                // Decoding runs after the file has been created and opened, so bad Base64 raises a
                // FormatException that is caught and leaves the new file empty.
                var bytes = Convert.FromBase64String(base64);

                // Disposing the writer also closes fileStream; the finally block covers failures
                // that happen before the writer exists.
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    writer.Write(bytes);
                }
                 
            }
            catch (System.Exception e) { BinaryLogger.getSharedInstance.LogError("File Not found : " + absFilePath +"\n" + e); }
            finally { fileStream?.Dispose(); }
            return absFilePath.Replace("\\\\","\\\\\\\\\\");
        }

        /// <summary>
        /// Encoding the source file and then decoding that text gives back the same bytes, so the
        /// file written is a byte copy of the source under the new name.
        /// </summary>
        public static String DecodeBase64File(String base64FilePath)
        {
            String path = null;
            try
            {
                // Output name is the source path plus "_binary"; GenerateUniqueName adds a suffix
                // on collision, and that new name is the one returned.
                path = base64FilePath + "_binary"; 
                String base64 = GetBase64FromFile(base64FilePath);
                path = path.Substring(storagefolder.Path.Length).TrimStart('\\', '/');
                StorageFile decodeFile = storagefolder.CreateFileAsync(path, CreationCollisionOption.GenerateUniqueName).AsTask().Result;
                // Relative name of the file actually created, which may differ from the requested
                // one.
                path = decodeFile.Path.Substring(storagefolder.Path.Length).TrimStart('\\', '/');
                var bytes = Convert.FromBase64String(base64);
                using (var stream = decodeFile.OpenStreamForWriteAsync().Result)
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (System.Exception e)
            {
                BinaryLogger.getSharedInstance.LogError("Decode base 64 failed"+ e.Message);
            }
            // Returns the relative name, not an absolute path; if the input is shorter than the
            // folder path, Substring throws and path keeps the full "_binary" value.
            return path.Replace("\\\\","\\\\\\");
        }

        /// <summary>
        /// ReplaceExisting deletes the existing folder and everything in it, then repoints the
        /// static field to a new empty folder. If creation throws a BinaryDataException, the field
        /// keeps its earlier folder and the result is still true. Other exception types reach the
        /// caller.
        /// </summary>
        public static bool CreateBlobsDir()
        {
            try
            {
                storagefolder = ApplicationData.Current.LocalFolder.CreateFolderAsync(Constants.BinaryConstants.PARENT_DIRECTORY_NAME, CreationCollisionOption.ReplaceExisting).AsTask().Result;
            }
            catch(Exception.BinaryDataException e)
            {
                BinaryLogger.getSharedInstance.LogError("Failed to create folder: " + Constants.BinaryConstants.PARENT_DIRECTORY_NAME +" \nException: "+e);
            }
            return storagefolder == null ? false : true;            
        }
    }
}
