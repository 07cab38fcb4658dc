// Stand-in for the host CMS: the kinds of udi and the attribute that declares an entity type's kind.
using System;

namespace Umbraco.Core
{
    /// <summary>
    /// The kind of id of an entity type's udis.
    /// </summary>
    public enum UdiType
    {
        Unknown,
        GuidUdi,
        StringUdi
    }

    /// <summary>
    /// Declares an entity type and the kind of its udis; the udi parser learns entity types from these.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class UdiDefinitionAttribute : Attribute
    {
        public UdiDefinitionAttribute(string entityType, UdiType udiType)
        {
            if (string.IsNullOrWhiteSpace(entityType)) throw new ArgumentNullException(nameof(entityType));
            if (udiType != UdiType.GuidUdi && udiType != UdiType.StringUdi) throw new ArgumentException("Invalid udi type.", nameof(udiType));
            EntityType = entityType;
            UdiType = udiType;
        }

        public string EntityType { get; }

        public UdiType UdiType { get; }
    }
}
