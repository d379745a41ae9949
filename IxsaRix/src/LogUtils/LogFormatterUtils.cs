using System;
using IxsaRix.Constants;
using IxsaRix.LoggerEngine;
using IxsaRix.LoggerExceptions;

namespace IxsaRix.LogUtils
{
    /// <summary>
    /// Utility class for the log formatter.
    /// </summary>
    internal static class LogFormatterUtils
    {
        #region Internal Methods

        /// <summary>
        /// Method to get the formatted message using a delimiter after taking into
        /// account the timezone settings in the logger.
        /// </summary>
        /// <param name="statement">Log Statement class</param>
        /// <returns>the formatted string</returns>
        public static string FormatString(LogStatement statement, bool ignoreConfig)
        {
            // TimeFormat is read from LoggerGlobals and replaced below only when config is
            // ignored or no format is configured.
            TimeZonePreferences timeZone = LoggerGlobals.TimeZone;
            string dateFormat = LoggerGlobals.TimeFormat;
            string TimeZoneString = "";
            
            if (ignoreConfig)
            {
                // This is the ISO-like form used when config is ignored; the zone suffix comes
                // from zzz itself, so the zone text is dropped further down.
                dateFormat = "yyyy-MM-dd'T'HH:mm:ss.fffzzz";
            }
            else
            {
                dateFormat = string.IsNullOrEmpty(dateFormat) ? "dd-MM-yyyy HH.mm.ss.fff" : dateFormat;
            }
            DateTime timeStamp = statement.Date;
            switch (timeZone)
            {
                case TimeZonePreferences.UTC:
                    // UTC falls through to the shared formatting step, as does LocalTime. With
                    // CustomTimeZone the time is formatted as stored, with no zone text.
                    timeStamp = timeStamp.ToUniversalTime();
                    TimeZoneString += "UTC";
                    goto case TimeZonePreferences.CustomTimeZone;
                case TimeZonePreferences.LocalTime:
                    timeStamp = timeStamp.ToLocalTime();
                    // DaylightName is used even outside daylight time.
                    TimeZoneString += TimeZoneInfo.Local.DaylightName;
                    goto case TimeZonePreferences.CustomTimeZone;
                case TimeZonePreferences.CustomTimeZone:
                    string formattedTimeStamp = timeStamp.ToString(dateFormat);
                    if (ignoreConfig)
                    {
                        TimeZoneString = null;
                    }
                    return GetFormattedString(statement, formattedTimeStamp, TimeZoneString);

            }
            // This is reached only for values outside the three handled cases, such as an
            // out-of-range enum cast.
            throw new LoggerException(LoggerExceptionCodes.InvalidTimezonePreference, "Unsupported TimeZonePreference");
        }
        #endregion
        #region Internal Methods

        /// <summary>
        /// Method to get the formatted string with log statement
        /// </summary>
        /// <param name="statement"></param>
        /// <param name="datestring"></param>
        /// <param name="timeZone"></param>
        /// <returns>formatted string</returns>
        internal static string GetFormattedString(LogStatement statement, string datestring, string timeZone)
        {
            string logstring = "";
            logstring
                += GetFormattedValue(statement.GetLoggerName())
                +GetFormattedValue(LoggerGlobals.AppID, LoggerGlobals.AppVersion)
                + GetFormattedValue(datestring, timeZone)
                + GetFormattedValue(statement.LogLevel.ToString())
                + GetFormattedValue(LoggerGlobals.SessionId)
                + GetFormattedValue(statement.GetThreadID())
                + GetFormattedValue(statement.GetDeviceID())
                + GetFormattedValue(statement.GetDeviceModel())
                + GetFormattedValue(statement.GetFileName())
                + GetFormattedValue(statement.GetClassName())
                + GetFormattedValue(statement.GetMethodName())
                + GetFormattedValue(statement.GetLineNo())
                + statement.GetLogStatement();

            return logstring;
        }

        /// <summary>
        /// Formats the values into the format that has to be written into log.
        /// </summary>
        /// <param name="values">Values joined by spaces inside square brackets</param>
        /// <returns></returns>
        private static string GetFormattedValue(params string[] values)
        {
            string value = "[";
            foreach (string message in values)
            {
                // Blank parts are skipped and the rest are joined with single spaces, so ("app",
                // null) gives "[app]".
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (value != "[")
                    {
                        value += " ";
                    }
                    value += message;
                }
            }
            value += "]";
            return value;
        }
        #endregion
    }
 }
