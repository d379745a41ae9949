/*
 * Holds the logger's shared fixed values: default limits and formats, string keys read from
 * configuration and persister properties, header names, and numeric codes for log levels and
 * persister types. Every member is a constant except PersistersAvailable, a static list built from
 * the three persister codes.
 */
using System.Collections.Generic;

namespace IxsaRix.Constants
{
    /// <summary>
    /// Global constants related file
    /// </summary>
    public static class LoggerConstants
    {
        // Misc constants
        public const string DefaultTag = "Logger";
        /// <summary>
        /// Verbatim string, so this is a single backslash character.
        /// </summary>
        public const string BackwardSlash = @"\";
        public const string LordevelFabricAuthorizationHeader = "X-Mivetia-Authorization";
        /// <summary>
        /// Hour offset bounds span -16 through 16, and the minute bounds below span 0 through 59.
        /// </summary>
        public const int DefaultMinHoursDelta = -16;
        public const int DefaultMaxHoursDelta = 16;
        public const int DefaultMinMinutesDelta = 0;
        public const int DefaultMaxMinutesDelta = 59;
        public const int DefaultMaxLogfilePrefixLength = 15;
        /// <summary>
        /// The default file size range runs from DefaultMinLogfileSizeBytes (1024, 1 KiB) up to
        /// this 10240 (10 KiB), a factor of ten.
        /// </summary>
        public const int DefaultMaxLogfileSizeBytes = 10240;
        public const int DefaultMinLogfileSizeBytes = 1024;
        public const int DefaultMinNumberLogfiles = 1;
        /// <summary>
        /// In-memory defaults pair a size of 5120 with a count of 20; 5120 is half of
        /// DefaultMaxLogfileSizeBytes.
        /// </summary>
        public const int DefaultSizeOfLogsInMemory = 5120;
        public const int DefaultCountOfLogsInMemory = 20;
        public const string DefaultLogPrefix = "IxsaRix";
        /// <summary>
        /// .NET custom format with the day first and dots instead of colons between hour, minute
        /// and second, followed by milliseconds (fff).
        /// </summary>
        public const string DefaultTimeFormat = "dd-MM-yyyy HH.mm.ss.fff";
        public const string DefaultFilePersisterDumpLocation = "IxsaRix";
        public const string DefaultFilePersisterPrefix = "LordevelLogs";
        public const string LogFileExtension = ".log";
        public const string Off = "OFF";

        // Mandatory keys for config object
        public const string BytesLimitKey = "bytesLimit";
        public const string StatementsLimitKey = "statementsLimit";
        public const string LogLevelKey = "logLevel";
        public const string AccumulatorConfigKey = "accumulatorConfig";
        public const string LogFilterConfigKey = "logFilterConfig";
        public const string FormatterConfigKey = "formatterConfig";
        public const string TimeFormatKey = "timeFormat";
        public const string TimeZoneKey = "timeZone";
        public const string AppSessionIDKey = "sessionID";
        public const string AppInfoKey = "appInfo";
        public const string AppIDKey = "appID";
        public const string AppVersionKey = "appVersion";
        public const string OverrideConfig = "overrideConfig";
        /// <summary>
        /// The key values are spelled "persistors" and "activatedPersistorList", unlike the member
        /// names, so configuration text must use these spellings.
        /// </summary>
        public const string PersisterList = "persistors";
        public const string PersisterActivationList = "activatedPersistorList";

        // Keys for setting up Persisters via configuration
        public const string TypeKey = "type";
        public const string PropertiesKey = "properties";
        public const string DumpLocationKey = "dumpLocation";
        public const string MaxNumberLogfilesKey = "maxNumberOfLogFiles";
        public const string MaxFileSizeKey = "maxFileSize";
        public const string LogFilenamePrefixKey = "logFileNamePrefix";
        public const string MaxBufferSize = "maxBufferSize";

        // NetworkPersister params key
        public const string LogIngestionServiceUrl = "URL";
        
        // Tests keys
        public const string MockNetworkCalls = "mockNetworkCalls";
        public const string DeviceLogLevelHeader = "X-Mivetia-DEVICE-LOG-LEVEL";

        // Locators
        public const string ShouldMock = "SHOULD_MOCK";

        /// <summary>
        /// Minimum buffer size defined
        /// </summary>
        public const int MinBufferSize = 100;

        // Accumulator constants
        public const int MinLogAccumulatorStatements = 1;
        public const int MinLogAccumulatorBytesLimit = 100;
        public const string LogStatementsKey = "logStatements";

        //FilePersistor constants
        public const string LogFileDirectoryKey = "logs";
        /// <summary>
        /// 0x0 and 0x7f match LogLevel.ALL and LogLevel.NONE; 0x7f (127) is the sum of every flag
        /// from TRACE (1) through FATAL (64).
        /// </summary>
        public const int MinLogLevelValue = 0x0;
        public const int MaxLogLevelValue = 0x7f;
        public const string LogFormatMessage = "message";
        public const string LogFormatThreadInfo = "threadInfo";
        public const string LogFormatFilename = "fileName";
        public const string LogFormatClassName = "className";
        public const string LogFormatMethodName = "methodName";
        public const string LogFormatLineNo = "lineNo";

        // Log Persister constants
        public const int FileLogPersister = 1;
        public const int ConsoleLogPersister = 2;
        public const int NetworkLogPersister = 4;
        /// <summary>
        /// Lists the console code first, giving the order 2, 1, 4; as a static field it is one list
        /// shared process-wide.
        /// </summary>
        public static List<int> PersistersAvailable = new List<int>(){ConsoleLogPersister,FileLogPersister,NetworkLogPersister};

        // NetworkPersistor constants
        public const int NumberOfErrorObjects = 10;
        /// <summary>
        /// Quoted 'T' is literal, fff gives milliseconds, and zzz appends the UTC offset with a
        /// colon, as in +05:30.
        /// </summary>
        public const string NetworkTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";
    }
}
