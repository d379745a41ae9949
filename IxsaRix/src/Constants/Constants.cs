using System;

namespace IxsaRix.Constants
{
    /// <summary>
    /// Describes global request parameter type.
    /// </summary>
    public enum GlobalRequestParamType
    {
        headers, queryparams, bodyparams
    }

    /// <summary>
    /// <para>
    /// This flag indicates to the logging framework to log all statements in all categories.
    /// When level is set to ALL, it will log all the statements which are framed at log level
    /// of DEBUG. When Level is set to ALL all the logs to all the other levels are logged to 
    /// file as well.When mobileClient sets All As a log level custom enablement is check for.
    /// </para>
    /// This will capture all error prone API, errors, warnings and other information. This also 
    /// logs all the information logged over TRACE, DEBUG and INFO categories Use this flag to 
    /// capture the complete error log including general information messages
    /// <para>
    /// This flag indicates to the logging framework to log all statements which are critical
    /// enough to fatal an application.This will capture all debug statements, REST API errors, 
    /// other errors and warnings and information about critical failures. 
    /// </para>
    /// <para>
    /// This flag indicates to the logging framework to log all statements in which are feature
    /// specific that can be enabled in application. This will capture all debug statements, 
    /// REST API errors, other errors and warnings and information about fatal errors. 
    /// </para>
    /// This will capture all debug statements, REST API errors, other errors and warnings and 
    /// information about fatal errors.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Each level above ALL is a single bit, and NONE (0x7F) sets every bit from TRACE to
        /// FATAL, so levels can be combined and masked.
        /// </summary>
        ALL = 0,
        TRACE = 1,
        DEBUG = 2,
        INFO = 4,
        PERF = 8,
        WARN = 16,
        ERROR = 32,
        FATAL = 64,
        NONE = 0x7F
    }

    /// <summary>
    /// Enum representing time zone prefernces
    /// </summary>
    public enum TimeZonePreferences
    {
        /// <summary>
        /// The numeric values are what a time zone setting holds; CustomTimeZone uses the hour and
        /// minute offset bounds.
        /// </summary>
        UTC = 0,
        LocalTime = 1,
        CustomTimeZone = 2
    }
}
