/*
 * Extension helpers that read a config value's text as an int or bool, or unbox it as a bool.
 */
using System;

namespace IxsaRix.LogUtils
{
    internal static class CustomClassTypeConvertor
    {
        internal static int? GetInteger(this object value)
        {
            int result = -1;
            if (Int32.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return null;
        }

        internal static bool IsBool(this object value)
        {
            bool result = false;
            if (Boolean.TryParse(value.ToString(), out result))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unboxes directly without parsing, so value must already be a boxed bool.
        /// </summary>
        internal static bool GetBool(this object value)
        {
            return (bool)value;
        }
    }
}
