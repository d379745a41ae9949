/*
 * Reads the default value an enum type declares for itself: the first DefaultValueAttribute found
 * on the type, otherwise the enum's zero value.
 */
using System;
using System.ComponentModel;

namespace OfflineObjects.Utils
{
    class EnumUtils
    {
        public static TEnum GetDefaultValue<TEnum>() where TEnum : struct
        {
            Type enumType = typeof(TEnum);
            var customAttributes = (DefaultValueAttribute[])enumType.GetCustomAttributes(typeof(DefaultValueAttribute), false);

            // Only the first attribute is used, and inherited attributes are not searched.
            if (customAttributes != null && customAttributes.Length > 0)
                return (TEnum)customAttributes[0].Value;
            else
                return default(TEnum);
        }
    }
}
