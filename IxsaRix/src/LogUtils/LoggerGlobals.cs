using IxsaRix.Constants;

namespace IxsaRix.LogUtils
{    
    /// <summary>
    /// Utility class for Logger Globals
    /// </summary>
    internal static class LoggerGlobals
    {
        internal static string AppID{ get; set; }

        internal static string  AppVersion { get; set; }

        internal static string  SessionId { get; set; }

        /// <summary>
        /// The defaults apply until configuration sets them: UTC time and the "dd-MM-yyyy
        /// HH.mm.ss.fff" format.
        /// </summary>
        private static TimeZonePreferences timeZone = TimeZonePreferences.UTC;
        private static string timeFormat = "dd-MM-yyyy HH.mm.ss.fff";

        /// <summary>
        /// Timezone
        /// </summary>
        internal static TimeZonePreferences TimeZone
        {
            get { return timeZone; }
            set { timeZone = value; }
        }

        /// <summary>
        /// Time format value. For example, yyyy-MM-dd hh:mm:ss.fff
        /// </summary>
        internal static string TimeFormat
        {
            get { return timeFormat; }
            set { timeFormat = value; }
        }
    }
}
