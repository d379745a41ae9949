using System;
using System.Globalization;

namespace IxsaRix.LogUtils
{
    /// <summary>
    /// Utility class for datetime operations.
    /// </summary>
    internal static class DateTimeUtils
    {
        /// <summary>
        /// Returns a timestamp in the format __yyyy-MM-dd_HH.mm.ss.fff
        /// </summary>
        /// <returns></returns>
        public static String GetCurrentTimeStamp()
        {
            return DateTime.Now.ToString("__yyyy-MM-dd_HH.mm.ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
