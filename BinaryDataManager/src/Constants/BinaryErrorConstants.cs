/*
 * Defines the code and message pairs reported to the script. The codes run without gaps from 7100
 * to 7114, fifteen pairs in all, and each code constant sits directly above the message that goes
 * with it.
 */
using System;

namespace BinaryDataManager.Constants
{
    /// <summary>
    /// Error codes and messages reported to the script in errorCode and errorMessage.
    /// </summary>
    public static class BinaryErrorConstants
    {
        /// <summary>
        /// Base of the range; its message names no particular cause, unlike the codes that follow.
        /// </summary>
        public const int CODE_GENERIC_BINARY_EXCEPTION = 7100;
        public const string MSG_BINARY_GENERIC_EXCEPTION = "Binary operation failed";

        public const int CODE_BINARY_DOWNLOAD_FAILED = 7101;
        public const string MSG_BINARY_DOWNLOAD_FAILED = "Binary download failed";

        public const int CODE_BINARY_RECORD_DOES_NOT_EXIST = 7102;
        public const string MSG_BINARY_RECORD_DOES_NOT_EXIST = "Binary record does not exist";

        /// <summary>
        /// The message concerns Content-Range, the header a server answers a Range request with;
        /// BinaryConstants builds Range as bytes={0}-{1}.
        /// </summary>
        public const int CODE_CONTENT_RANGE_NOT_RECEIVED = 7103;
        public const string MSG_CONTENT_RANGE_NOT_RECEIVED = "Content-Range header not received";

        public const int CODE_DOWNLOAD_OPERATION_INTERRUPTED = 7104;
        public const string MSG_DOWNLOAD_OPERATION_INTERRUPTED = "Download operation interrupted";

        public const int CODE_DOWNLOAD_TASK_NOT_CREATED = 7105;
        public const string MSG_DOWNLOAD_TASK_NOT_CREATED = "Download task not created";

        public const int CODE_EMPTY_BODY_RECEIVED = 7106;
        public const string MSG_EMPTY_BODY_RECEIVED = "Empty body received";

        public const int CODE_FAILED_TO_CONNECT_TO_SERVER = 7107;
        public const string MSG_FAILED_TO_CONNECT_TO_SERVER = "Failed to connect to server";

        public const int CODE_FILE_OPERATION_FAILED = 7108;
        public const string MSG_FILE_OPERATION_FAILED = "File operation failed";

        public const int CODE_HTTP_REQUEST_FAILED = 7109;
        public const string MSG_HTTP_REQUEST_FAILED = "HTTP request failed";

        public const int CODE_INVALID_STATE_FOR_BINARY_OPERATION = 7110;
        public const string MSG_INVALID_STATE_FOR_BINARY_OPERATION = "Invalid state for binary operation";

        /// <summary>
        /// 7110 names a binary operation in general and 7111 the creation of a download task, so
        /// the script can tell the two invalid-state cases apart.
        /// </summary>
        public const int CODE_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION = 7111;
        public const string MSG_INVALID_STATE_FOR_DOWNLOAD_TASK_CREATION = "Invalid state for download task creation";

        public const int CODE_NULL_DOWNLOAD_TASK_ID_RECEIVED = 7112;
        public const string MSG_NULL_DOWNLOAD_TASK_ID_RECEIVED = "Null download task id received";

        /// <summary>
        /// Names SQLite, the engine SQLiteUtil runs the download metadata statements through.
        /// </summary>
        public const int CODE_SQLITE_EXECUTE_FAILED = 7113;
        public const string MSG_SQLITE_EXECUTE_FAILED = "SQLite execute failed";

        /// <summary>
        /// Highest code in use; giving a new pair 7115 keeps the codes unique and without gaps.
        /// </summary>
        public const int CODE_TASK_ALREADY_STARTED_EXCEPTION = 7114;
        public const string MSG_TASK_ALREADY_STARTED_EXCEPTION = "Task already started";
    }
}
