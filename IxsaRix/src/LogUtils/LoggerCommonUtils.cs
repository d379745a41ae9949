/*
 * Validation helpers for request parameter type names and for string config values.
 */
using IxsaRix.Constants;

namespace IxsaRix.LogUtils
{
    public class LoggerCommonUtils
    {
        public static bool IsValidGlobalRequestParamType(string paramType)
        {
            // Case-sensitive match against the enum member names; a null paramType throws.
            if (paramType.Equals(GlobalRequestParamType.headers.ToString()) ||
                paramType.Equals(GlobalRequestParamType.queryparams.ToString()))
                return true;

            LoggerUtils.Log("Invalid global request parameter type passed.");
            return false;
        }

        internal static bool IsValidString(object obj)
        {
            // Requires the exact runtime type string, then rejects empty or whitespace-only text.
            if (obj == null || obj.GetType() != typeof(string))
                return false;
            if (string.IsNullOrWhiteSpace(obj.ToString()))
                return false;
            return true;
        }
    }
}
