// Stand-in for the host CMS: converts udis from and to their string form (query-string parameters of the API
// controllers, plain JSON).
using System;
using System.ComponentModel;
using System.Globalization;

namespace Umbraco.Core
{
    /// <summary>
    /// Reads a udi from its string form with <see cref="Udi.Parse"/>, and writes it as that form.
    /// </summary>
    public class UdiTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string s ? (string.IsNullOrWhiteSpace(s) ? null : Udi.Parse(s)) : base.ConvertFrom(context, culture, value);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            => destinationType == typeof(string) && value is Udi udi ? udi.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }
}
