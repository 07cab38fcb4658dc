// Stand-in for the host's forms add-on: helpers on its definitions.
using System;
using Newtonsoft.Json;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Forms.Core.Extensions
{
    public static class FormExtensions
    {
        /// <summary>
        /// Gets whether the form is bound to a data source.
        /// </summary>
        public static bool HasDataSource(this Form form)
            => form.DataSource != null && form.DataSource.Id != Guid.Empty;
    }

    /// <summary>
    /// Copies values of definitions, so that a copy shares no list, dictionary or object with its source.
    /// </summary>
    public static class DeepCloning
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

        public static T Clone<T>(T value)
        {
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            var json = JsonConvert.SerializeObject(value, Settings);
            // a declared interface or object is copied as the runtime type, when that type can be created
            var type = typeof(T).IsInterface || typeof(T) == typeof(object) ? value.GetType() : typeof(T);
            if (type.IsInterface || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null && !type.IsArray)
                type = typeof(T);
            return (T) JsonConvert.DeserializeObject(json, type, Settings);
        }
    }
}
