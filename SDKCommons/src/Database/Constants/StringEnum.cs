/*
 * Reads the StringValue attribute on an enum member to get its text, and falls back to the member
 * name when no attribute is present.
 */
using System;

namespace SDKCommons.Database.Constants
{
    public class StringEnum
    {
        public static string GetStringValue(Enum value)
        {
            // An undefined value has no matching member, so it falls back to ToString, which gives
            // its digits.
            System.Reflection.MemberInfo[] miArr = value.GetType().GetMember(value.ToString());
            if (miArr != null && miArr.Length > 0)
            {
                object[] attArr = miArr[0].GetCustomAttributes(typeof(StringValue), false);
                if (attArr != null && attArr.Length > 0)
                {
                    return ((StringValue)attArr[0]).stringValue;
                }
            }
            return value.ToString();
        }
    }

    public class StringValue : System.Attribute
    {
        internal string stringValue;
        public StringValue(String value)
        {
            stringValue = value;
        }
    }
}
