using IxsaRix.Constants;
using IxsaRix.LoggerExceptions;
using Windows.Storage;

namespace IxsaRix.LogUtils
{
    /// <summary>
    /// Utility class that holds all the logger operations.
    /// </summary>
    internal class LoggerUtils
    {
        /// <summary>
        /// Handles the exception occured on the logger.
        /// </summary>
        /// <param name="e"></param>
        internal static void HandleException(System.Exception e)
        {
            // All logger errors go to the internal debug log under the "Logger" tag rather than
            // being rethrown to the app.
            Log("Logger", e.ToString());
        }

        /// <summary>
        /// Internally logs messages. This is used for debugging purpose.
        /// </summary>
        /// <param name="message"></param>
        internal static void Log(string message)
        {
        }

        /// <summary>
        /// Internally logs messages. This is used for debugging purpose. 
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="logLevel"></param>
        /// <param name="message"></param>
        internal static void Log(string tag, LogLevel logLevel, string message)
        {
            // A blank tag falls back to "Logger".
            if (string.IsNullOrWhiteSpace(tag))
            {
                tag = "Logger";
            }
            System.Console.WriteLine(tag + "/" + logLevel + ": " + message);
        }

        /// <summary>
        /// Internally logs messages. This is used for debugging purpose.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="message"></param>
        internal static void Log(string tag, string message)
        {
            Log(tag, LogLevel.DEBUG, message);
        }

        /// <summary>
        /// Handles the interrupted exception.
        /// </summary>
        /// <param name="e"></param>
        internal static void HandleInterruptedException(System.Exception e)
        {
            HandleException(new LoggerException(
                    LoggerExceptionCodes.ThreadInterruptedException, e.ToString()));
        }

        /// <summary>
        /// Throws a Logger exception
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="extraContext"></param>
        internal static void ThrowLoggerException(int errorCode, string extraContext)
        {
            throw new LoggerException(errorCode, extraContext);
        }

        internal static void CreateLogsDumpLocation(string logsDumpLocation)
        {
            if (!LoggerCommonUtils.IsValidString(logsDumpLocation))
            {
                Log("logsDumpLocation value is not a valid string");
                return;
            }
            // Blocks on the async call, so calling this on the UI thread can deadlock. The folder
            // is opened if it already exists.
            StorageFolder storageFolder = ApplicationData.Current.LocalFolder.CreateFolderAsync(logsDumpLocation, CreationCollisionOption.OpenIfExists).AsTask().Result;
        }

        internal static string GetLogDumpLocation(string folderName)
        {
            string folderPath = string.Empty;
            // The path is built under the app's local folder. The folder is not checked for
            // existence.
            folderPath = System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, folderName);
            return folderPath;
        }
    }
}
