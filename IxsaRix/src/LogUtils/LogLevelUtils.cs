/*
 * Turns a nullable integer into the LogLevel with that numeric value. ValidateAndGet throws a
 * LoggerException with InvalidLogLevelValue when no member matches.
 */
namespace IxsaRix.LogUtils
{
    using System;
    using IxsaRix.Constants;
    using IxsaRix.LoggerEngine;
    using IxsaRix.LoggerExceptions;
    internal static class LogLevelUtils
    {
        private static LogLevel? GetLogLevel(int? logLevelValue)
        {
            foreach (LogLevel logLevel in (LogLevel[])Enum.GetValues(typeof(LogLevel)))
            {
                // A null input never compares equal, so it ends with null. Example: if a member
                // has value 3, input 3 returns it and input 99 returns null.
                if ((int)logLevel == logLevelValue)
                {
                    return logLevel;
                }
            }
            return null;
        }

        public static LogLevel ValidateAndGet(int? logLevelValue)
        {
            LogLevel? logLevel = LogLevelUtils.GetLogLevel(logLevelValue);
            if (logLevel == null)
            {
                throw new LoggerException(LoggerExceptionCodes.InvalidLogLevelValue, $"LogLevel {logLevelValue} NotValid", null);
            }

            return (LogLevel)logLevel;
        }
    }
}
