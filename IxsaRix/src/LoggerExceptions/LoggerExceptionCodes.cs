/*
 * Defines the numeric error codes used with LoggerException and a lookup from code to message
 * text. GetString builds the map on first use through Initialize. It returns the message
 * registered for a code, or a fixed fallback string when the code has none.
 */
namespace IxsaRix.LoggerExceptions
{
    using System.Collections.Generic;

    /// <summary>
    /// The code fields are static but neither const nor readonly, so they can be reassigned at run
    /// time. The map keeps the values they held when Initialize ran.
    /// </summary>
    public static class LoggerExceptionCodes
    {
        // codes for accumulator
        public static int KeyNotFound = 1;
        public static int KeyValueTypeMismatch = 2;
        public static int LoggerEngineNotInitialized = 3;
        public static int LogAccumulatorNotInitialized = 4;
        public static int LogFilterNotInitialized = 5;
        public static int LogStatementNotInitialized = 6;
        public static int EmptyLogStatement = 7;
        public static int ThreadInterruptedException = 10;

        // codes for errors in configuration
        public static int InvalidLoggerConfig = 100;
        public static int InvalidFilterConfig = 101;
        public static int InvalidAccumulatorConfig = 102;
        public static int LoggerConfigKeyValueNotFound = 103;
        public static int LoggerConfigKeyValueTypeMismatch = 104;
        public static int InvalidLogLevelValue = 105;
        public static int InvalidBytesLimitValue = 107;
        public static int InvalidStatementsCountValue = 108;

        // codes for errors in persister configuration
        public static int InvalidPersisterConfig = 200;
        public static int InvalidPersisterTypeValue = 201;
        public static int PersisterKeyValueNotFound = 203;
        public static int PersisterKeyValueTypeMismatch = 204;
        public static int InvalidPersisterType = 205;
        public static int PersisterPropertiesNotFound = 206;
        public static int InvalidMaxLogFileSize = 207;
        public static int InvalidMaxLogFiles = 208;
        public static int InvalidDumpLocation = 209;
        public static int InvalidFilenamePrefix = 210;
        public static int Invalid_Logname = 211;
        public static int InvalidTimezoneFormat = 212;
        public static int InvalidTimezonePreference = 213;
        public static int PersisterKeyNotFound = 214;
        public static int PersisterPropertiesNull = 215;
        public static int InvalidUrl = 216;
        public static int InvalidBufferSize = 217;

        // codes for persist errors
        public static int FormatError = 301;
        public static int PersistError = 302;
        public static int FileLogPersisterIOException = 303;
        public static int FileLogPersisterFilePathException = 304;
        public static int FileLogPersisterWriterCloseException = 305;

        public static int FileLogPersistersFoldersNotCreated = 306;

        // codes for generic exception
        public static int AppContextCannotBeNull = 401;

        /// <summary>
        /// Null until Initialize runs, which GetString triggers on first use.
        /// </summary>
        public static Dictionary<int, string> exceptionsMap;

        public static void Initialize()
        {
            // A new dictionary is built on each call, so calling Initialize again rebuilds the map
            // instead of failing on keys already present. Add throws if two codes share a value,
            // so every code listed must be distinct.
            LoggerExceptionCodes.exceptionsMap = new Dictionary<int, string>();
            // Only the codes listed here have messages. InvalidLoggerConfig through
            // LoggerConfigKeyValueTypeMismatch, InvalidBytesLimitValue and
            // InvalidStatementsCountValue have none and get the fallback.
            LoggerExceptionCodes.exceptionsMap.Add(KeyNotFound, "Key Not Found");
            LoggerExceptionCodes.exceptionsMap.Add(KeyValueTypeMismatch, "Key Value Type Mismatch");
            LoggerExceptionCodes.exceptionsMap.Add(LoggerEngineNotInitialized, "LOGGER_ENGINE_NOT_INITIALIZED");
            LoggerExceptionCodes.exceptionsMap.Add(LogAccumulatorNotInitialized, "LOGACCUMULATOR_NOT_INITIALIZED");
            LoggerExceptionCodes.exceptionsMap.Add(LogFilterNotInitialized, "LOGFILTER_NOT_INITIALIZED");
            LoggerExceptionCodes.exceptionsMap.Add(LogStatementNotInitialized, "LOG_STATEMENT_NOT_INITIALIZED");
            LoggerExceptionCodes.exceptionsMap.Add(EmptyLogStatement, "EMPTY_LOG_STATEMENT");
            LoggerExceptionCodes.exceptionsMap.Add(ThreadInterruptedException, "THREAD_INTERRUPTED_EXCEPTION");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidLogLevelValue, "INVALID LOGLEVEL VALUE");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidPersisterConfig, "INVALID_PERSISTER_CONFIG");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidPersisterTypeValue, "INAVLID_PERSISTER_TYPE_VALUE");
            LoggerExceptionCodes.exceptionsMap.Add(PersisterKeyValueNotFound, "PERSISTER_KEY_VALUE_NOTFOUND");
            LoggerExceptionCodes.exceptionsMap.Add(PersisterKeyValueTypeMismatch, "PERSISTER_KEY_VALUE_TYPE_MISMATCH");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidPersisterType, "INAVLID_PERSISTER_TYPE");
            LoggerExceptionCodes.exceptionsMap.Add(PersisterPropertiesNotFound, "PERSISTER_PROPERTIES_NOTFOUND");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidMaxLogFileSize, "INVALID_MAX_LOGFILE_SIZE");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidMaxLogFiles, "INVALID_MAX_LOGFILES");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidDumpLocation, "INVALID_DUMPLOCATION");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidFilenamePrefix, "INVALID_FILENAME_PREFIX");
            LoggerExceptionCodes.exceptionsMap.Add(Invalid_Logname, "INVALID_LOGNAME");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidTimezoneFormat, "INVALID_TIMEZONE_FORMAT");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidTimezonePreference, "INVALID_TIMEZONE_PREFERENCE");
            LoggerExceptionCodes.exceptionsMap.Add(PersisterKeyNotFound, "PERSISTER_KEY_NOTFOUND");
            LoggerExceptionCodes.exceptionsMap.Add(PersisterPropertiesNull, "PERSISTER_PROPERTIES_NULL");
            LoggerExceptionCodes.exceptionsMap.Add(FormatError, "FORMAT_ERROR");
            LoggerExceptionCodes.exceptionsMap.Add(PersistError, "PERSIST_ERROR");
            LoggerExceptionCodes.exceptionsMap.Add(FileLogPersisterIOException, "FILE_LOG_PERSISTER_IO_EXCEPTION");
            LoggerExceptionCodes.exceptionsMap.Add(FileLogPersisterFilePathException, "FILE_LOG_PERSISTER_FILE_PATH_EXCEPTION");
            LoggerExceptionCodes.exceptionsMap.Add(FileLogPersisterWriterCloseException, "FILE_LOG_PERSISTER_WRITER_CLOSE_EXCEPTION");
            LoggerExceptionCodes.exceptionsMap.Add(AppContextCannotBeNull, "APPLICATION CONTEXT CANNOT BE NULL");
            LoggerExceptionCodes.exceptionsMap.Add(FileLogPersistersFoldersNotCreated, "FOLDERS REQUIRED FOR FILE PERSISTER ARE NOT CREATED");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidUrl, "INVALID_URL");
            LoggerExceptionCodes.exceptionsMap.Add(InvalidBufferSize, "INVALID_BUFFER_SIZE");
        }

        public static string GetString(int code)
        {
            // A code value changed after this point is not picked up until Initialize runs again.
            if (LoggerExceptionCodes.exceptionsMap == null)
            {
                Initialize();
            }

            string message;
            // A code missing from the map, or mapped to null, falls through to the fallback.
            // Example: GetString(105) returns "INVALID LOGLEVEL VALUE", and GetString(100) returns
            // the fallback.
            if (LoggerExceptionCodes.exceptionsMap.TryGetValue(code, out message) && message != null)
            {
                return message;
            }

            return "A";
        }
    }
}
