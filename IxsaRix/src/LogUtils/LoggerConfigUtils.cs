using System;
using IxsaRix.LoggerExceptions;

namespace IxsaRix.LogUtils
{
    /// <summary>
    /// Utility class for Logger config operations.
    /// </summary>
    internal static class LoggerConfigUtils
    {
        /// <summary>
        /// Verifies if the time format is valid.
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public static bool ValidateTimeFormat(string format)
        {
            try
            {
                // Formats the current time once as a probe; a FormatException marks the format as
                // invalid.
                DateTime.Now.ToString(format);
                return true;
            }
            catch (Exception exception)
            {
                LoggerUtils.HandleException(new LogFormatException(LoggerExceptionCodes.InvalidTimezoneFormat, "Invalid time format " + format,
                    exception,false));
            }
            return false;
        }
    }
}
