// Stand-in for the host CMS: conversion of values between types.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Umbraco.Core
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Tries to convert a value to a type: casts, parses strings (invariant culture), and converts through
        /// the type converters and <see cref="IConvertible"/>.
        /// </summary>
        public static Attempt<T> TryConvertTo<T>(this object input)
        {
            var type = typeof(T);
            var underlying = Nullable.GetUnderlyingType(type) ?? type;

            if (input == null)
                return type.IsValueType && underlying == type ? Attempt<T>.Fail() : Attempt<T>.Succeed(default);
            if (input is T t)
                return Attempt<T>.Succeed(t);

            try
            {
                if (input is string s)
                {
                    if (string.IsNullOrWhiteSpace(s))
                        return underlying != type || !type.IsValueType ? Attempt<T>.Succeed(default) : Attempt<T>.Fail();
                    if (underlying == typeof(Guid))
                        return Guid.TryParse(s, out var guid) ? Attempt<T>.Succeed((T) (object) guid) : Attempt<T>.Fail();
                    if (underlying == typeof(bool))
                    {
                        if (bool.TryParse(s, out var b)) return Attempt<T>.Succeed((T) (object) b);
                        if (s == "1") return Attempt<T>.Succeed((T) (object) true);
                        if (s == "0") return Attempt<T>.Succeed((T) (object) false);
                        return Attempt<T>.Fail();
                    }
                    if (underlying.IsEnum)
                        return Attempt<T>.Succeed((T) Enum.Parse(underlying, s, true));
                }

                var converter = TypeDescriptor.GetConverter(underlying);
                if (converter.CanConvertFrom(input.GetType()))
                    return Attempt<T>.Succeed((T) converter.ConvertFrom(null, CultureInfo.InvariantCulture, input));

                if (input is IConvertible && typeof(IConvertible).IsAssignableFrom(underlying))
                    return Attempt<T>.Succeed((T) Convert.ChangeType(input, underlying, CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException || e is NotSupportedException)
            {
                return new Attempt<T>(false, default, e);
            }

            return Attempt<T>.Fail();
        }

        /// <summary>
        /// Gets the public readable properties of an object as a dictionary of name and value, leaving out the
        /// named properties.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(this object o, params string[] ignoreProperties)
        {
            var dictionary = new Dictionary<string, object>();
            if (o == null)
                return dictionary;
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(o))
            {
                if (ignoreProperties != null && ignoreProperties.Contains(property.Name))
                    continue;
                dictionary[property.Name] = property.GetValue(o);
            }

            return dictionary;
        }
    }
}
