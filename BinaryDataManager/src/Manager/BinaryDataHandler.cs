/*
 * Declares callback delegate types for binary operations: creating a task, receiving a file path,
 * deleting a binary, and cancelling, completing or pausing a download. Each reports a success flag
 * and details in string-keyed dictionaries.
 */
using System.Collections.Generic;

namespace BinaryDataManager.Manager
{
    public class BinaryDataHandler
    {
        public delegate void onCreateTask(string blobID, bool success, Dictionary<string, object> error);

        public delegate void onFilePathReceived(bool success, string filePath, Dictionary<string, object> error);

        /// <summary>
        /// Delete completion passes separate output and error dictionaries and no blob id.
        /// </summary>
        public delegate void onBinaryDeleteComplete(bool success, Dictionary<string, object> outputContext,
            Dictionary<string, object> errorContext);

        public delegate void onDownloadCancelled(string blobId, bool success, Dictionary<string, object> error);

        public delegate void onDownloadComplete(string blobID, bool success, string filePath,
            Dictionary<string, object> error);

        public delegate void onDownloadPaused(string blobId, bool success, Dictionary<string, object> output,
            Dictionary<string, object> error);
    }
}
