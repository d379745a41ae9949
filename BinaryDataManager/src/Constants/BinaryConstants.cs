using System;
using System.Collections.Generic;
using System.IO;
using Windows.Storage;

namespace BinaryDataManager.Constants
{
    /// <summary>
    /// Keys of the download config and task contexts, HTTP header names, the blob states stored in
    /// the state column of the blob-store table, and the download limits.
    /// </summary>
    public static class BinaryConstants
    {
        // Keys the manager adds to the download config.
        public const string BLOB_ID = "BlobID";
        public const string SOURCE_DB = "SourceDB";
        public const string TABLE_NAME = "TableName";
        public const string BINARY_COLUMN = "BinaryColumn";
        public const string PRIMARY_KEY_TABLE = "PrimaryKeyTable";
        public const string FILE_PATH = "FilePath";
        public const string TOTAL_BYTES_DOWNLOADED = "TotalBytesDownloaded";
        public const string TOTAL_FILE_SIZE = "TotalFileSize";

        // Keys of the download config the script supplies.
        public const string CHUNK_SIZE = "ChunkSize";
        public const string DOWNLOAD_URL = "DownloadURL";
        public const string HEADERS = "Headers";
        public const string SCOPE_NAME = "ScopeName";
        public const string SESSION_ID = "SessionID";
        public const string CLIENT_ID = "ClientID";
        // Both the config key of the auth token and the header it is sent in.
        public const string LORDEVEL_AUTH_HEADER = "X-Mivetia-Authorization";

        public const string RANGE_HEADER = "Range";
        public const string RANGE_HEADER_VALUE = "bytes={0}-{1}";
        public const string ASTERISK = "*";

        public const string NULL_FILE_PATH = "";

        // Downloaded files go to PARENT_DIRECTORY_PATH\<blobId>.
        public const string PARENT_DIRECTORY_NAME = "binarydata";
        public static readonly string PARENT_DIRECTORY_PATH = Path.Combine(ApplicationData.Current.LocalFolder.Path, PARENT_DIRECTORY_NAME);

        // States of a blob row.
        public const int DOWNLOAD_NOT_STARTED = 60;
        public const int DOWNLOAD_STARTED = 64;
        public const int DOWNLOAD_PAUSED = 66;
        public const int DOWNLOAD_FAILED = 68;
        public const int FILE_AVAILABLE = 70;
        public const int DELETE_ACCEPTED = 200;

        public static readonly Dictionary<int, string> states = new Dictionary<int, string>()
        {
            { DOWNLOAD_NOT_STARTED, "DOWNLOAD_NOT_STARTED" },
            { DOWNLOAD_STARTED, "DOWNLOAD_STARTED" },
            { DOWNLOAD_PAUSED, "DOWNLOAD_PAUSED" },
            { DOWNLOAD_FAILED, "DOWNLOAD_FAILED" },
            { FILE_AVAILABLE, "FILE_AVAILABLE" },
            { DELETE_ACCEPTED, "DELETE_ACCEPTED" }
        };

        public const int MAX_PARALLEL_DOWNLOADS = 3;

        public static readonly byte[] EMPTY_BUFFER = new byte[0];
    }
}
