/*
 * Turns an enum member into text. GetStringValue looks up the member by name through reflection
 * and returns the string from its KSStringValue attribute, or the member's ToString name when the
 * attribute is absent.
 */
using System;

namespace OfflineObjects.Constants
{
    internal static class KSStringEnum
    {
        /// <summary>
        /// A value with no named member, such as (KSObjectAttributeDataType)99, gives "99" from
        /// ToString; GetMember then finds nothing, so the result is "99". A null argument fails at
        /// GetType.
        /// </summary>
        public static String GetStringValue(this Enum value)
        {
            String output = null;
            Type type = value.GetType();
            System.Reflection.MemberInfo[] fi = type.GetMember(value.ToString());
            if (fi != null && fi.Length > 0)
            {
                Object[] attrs = fi[0].GetCustomAttributes(typeof(KSStringValue), false);

                if (attrs != null && attrs.Length > 0) { output = ((KSStringValue)attrs[0]).stringValue; }
            }
            if (null == output)
            {
                output = value.ToString();
            }
            
            return output;
        }
    }

    internal class KSStringValue : Attribute
    {
        internal String stringValue;

        public KSStringValue(String value)
        {
            stringValue = value;
        }
    }
}
