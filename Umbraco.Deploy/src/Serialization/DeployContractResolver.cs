/*
 * Extends Newtonsoft's default contracts for Deploy artifacts. Each IArtifact type gets a
 * read-only __type field naming its assembly and full type, which ArtifactJsonConverter uses to
 * pick the class when reading. It also gets a __version field holding the current Deploy version.
 * A resolver built for checksums leaves out __version and every member marked ChecksumIgnore, so
 * equal content gives equal text across Deploy versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Serialization
{
    public class DeployContractResolver : DefaultContractResolver
    {
        private readonly bool _isChecksum;

        private class TypeValueProvider : IValueProvider
        {
            public void SetValue(object target, object value) => throw new NotSupportedException();
            public object GetValue(object target)
            {
                var type = target.GetType();
                // Yields, for example, "Asm,Ns.Type", which ArtifactJsonConverter splits at the
                // first comma.
                return type.Assembly.GetName().Name + "," + type.FullName;
            }
        }

        private class VersionValueProvider : IValueProvider
        {
            /// <summary>
            /// Read once, when the provider is built; the provider is a static field shared by all
            /// resolvers, so every artifact carries the same value.
            /// </summary>
            readonly string _version = DeployConstants.Version.ToString();
            public void SetValue(object target, object value) => throw new NotSupportedException();
            public object GetValue(object target) => _version;
        }

        public DeployContractResolver(bool isChecksum = false)
        {
            _isChecksum = isChecksum;
        }

        private static readonly IValueProvider TypePropertyValueProvider = new TypeValueProvider();
        private static readonly IValueProvider VersionPropertyValueProvider = new VersionValueProvider();

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);

            // see ReadJson - this is where we ensure JsonConvert keeps going with IArtifact's implementations
            if (typeof(IArtifact).IsAssignableFrom(type))
            {
                // add the __type pseudo-property for artifacts
                properties.Add(new JsonProperty
                {
                    PropertyType = typeof(string),
                    PropertyName = "__type",
                    Readable = true,
                    Writable = false,
                    ValueProvider = TypePropertyValueProvider
                });

                // Only __type is written in checksum mode. Both pseudo-properties are marked
                // Writable false, so reading never sets them on the object.
                if (_isChecksum == false)
                {
                    // add the __version pseudo-property for artifacts
                    properties.Add(new JsonProperty
                    {
                        PropertyType = typeof(string),
                        PropertyName = "__version",
                        Readable = true,
                        Writable = false,
                        ValueProvider = VersionPropertyValueProvider
                    });
                }

                // OrderBy is stable, so Name comes first, then Alias, then the rest in their
                // original order; for example Alias, Id, Name, __type becomes Name, Alias, Id,
                // __type.
                properties = properties
                    .OrderBy(x => x.PropertyName == "Name" ? 0 : 1)
                    .ThenBy(x => x.PropertyName == "Alias" ? 0 : 1)
                    .ToList();
            }

            return properties;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var jsonProperty = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttribute<ChecksumIgnoreAttribute>() != null)
            {
                // The property stays in the contract but is skipped when writing in checksum mode;
                // this assignment replaces any ShouldSerialize predicate the base created.
                jsonProperty.ShouldSerialize = instance => _isChecksum == false;
            }

            return jsonProperty;
        }
    }
}
