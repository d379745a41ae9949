/*
 * Measures elapsed milliseconds from a start value taken in DateTime.Now ticks, truncating by
 * integer division and formatting the result with an " ms" suffix.
 */
using System;

namespace SDKCommons.CommonUtility
{
    public class PerformanceUtils
    {
        public static string GetElapsedTimeSince(ulong startTime)
        {
            return GetElapsedTime(startTime).ToString()+ " ms";
        }

        public static ulong GetElapsedTime(ulong startTime)
        {
            return NormalizeTicksToMilliseconds((ulong)System.DateTime.Now.Ticks - startTime);
        }

        public static ulong NormalizeTicksToMilliseconds(ulong ticks)
        {
            // Example: 25,000 ticks divided by 10,000 ticks per millisecond gives 2.
            return ticks/TimeSpan.TicksPerMillisecond;
        }
    }
}
