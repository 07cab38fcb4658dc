/*
 * Turns configuration text into a value of the enum type TEnum, matching names regardless of
 * letter case.
 */
using System;
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    internal class CaseInsensitiveEnumConverter<TEnum> : ConfigurationConverterBase
        where TEnum : struct
    {
        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object data)
        {
            // Non-string data or text that doesn't parse returns default(TEnum) instead of
            // throwing, so a bad setting falls back silently.
            return (data is string dataAsString && Enum.TryParse(dataAsString, true, out TEnum result))
                ? result
                : default;
        }
    }
}
