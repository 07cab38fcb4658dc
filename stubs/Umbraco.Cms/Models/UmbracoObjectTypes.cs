// Stand-in for the host CMS: the kinds of node stored in the node table, with their guids and udi entity types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// The kinds of tree node the CMS stores.
    /// </summary>
    public enum UmbracoObjectTypes
    {
        Unknown,
        [ObjectType("d16d1056-12ae-4e74-ae81-f5f971df91c9", "document")]
        Document,
        [ObjectType("ece5b2da-9521-4142-9779-70fb3571f0e3", "media")]
        Media,
        [ObjectType("79bf5a92-5a57-4033-af0d-1dadfca5d4d9", "member")]
        Member,
        [ObjectType("91b107b5-25de-43da-af72-608c49e916f4", "document-type")]
        DocumentType,
        [ObjectType("604a4526-9596-4e25-980b-17ca9b3c7306", "media-type")]
        MediaType,
        [ObjectType("d670d32b-8cb1-4155-a8c5-2b94bb0d133f", "member-type")]
        MemberType,
        [ObjectType("a972622a-d774-4c4c-b9b2-16def32bbb7d", "data-type")]
        DataType,
        [ObjectType("45d2dd4c-4dc1-4a93-a91b-1e54ba5936b5", "document-type-container")]
        DocumentTypeContainer,
        [ObjectType("8748c105-bba3-4fef-a90a-4d3669a3f9ba", "media-type-container")]
        MediaTypeContainer,
        [ObjectType("35829591-b1ad-4d94-8799-41a01b3c9baa", "data-type-container")]
        DataTypeContainer,
        [ObjectType("b3999be2-8722-4fa3-8f7d-9bfc8bb89960", "member-group")]
        MemberGroup,
        [ObjectType("22ea21fe-0dae-465f-abaa-27efadeb1248", "template")]
        Template,
        [ObjectType("f05cbba2-52ef-4b5d-b2b2-d4b3a9232a0a", "relation-type")]
        RelationType,
        [ObjectType("4e187cdc-bbb9-4042-bb4b-2afb3d95ea61", "document-blueprint")]
        DocumentBlueprint,
        [ObjectType("f5db1314-5231-4999-9364-7fae78c183f3", null)]
        RecycleBin,
        [ObjectType("d0a173d4-102c-4692-8204-a3ddc0f717b5", null)]
        IdReservation
    }

    /// <summary>
    /// Gives an object type its node guid and its udi entity type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ObjectTypeAttribute : Attribute
    {
        public ObjectTypeAttribute(string guid, string udiType)
        {
            ObjectId = new Guid(guid);
            UdiType = udiType;
        }

        public Guid ObjectId { get; }

        public string UdiType { get; }
    }

    /// <summary>
    /// Converts between object types, their node guids and their udi entity types.
    /// </summary>
    public static class ObjectTypes
    {
        private static readonly Dictionary<UmbracoObjectTypes, ObjectTypeAttribute> Attributes =
            typeof(UmbracoObjectTypes).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => (Value: (UmbracoObjectTypes) f.GetValue(null), Attribute: f.GetCustomAttribute<ObjectTypeAttribute>()))
                .Where(x => x.Attribute != null)
                .ToDictionary(x => x.Value, x => x.Attribute);

        /// <summary>
        /// Gets the node guid of an object type, or Guid.Empty for Unknown.
        /// </summary>
        public static Guid GetGuid(UmbracoObjectTypes objectType)
            => Attributes.TryGetValue(objectType, out var a) ? a.ObjectId : Guid.Empty;

        /// <summary>
        /// Gets the object type of a node guid, or Unknown.
        /// </summary>
        public static UmbracoObjectTypes GetUmbracoObjectType(Guid objectType)
            => Attributes.FirstOrDefault(x => x.Value.ObjectId == objectType).Key;

        /// <summary>
        /// Gets the udi entity type of an object type, or null when it has none.
        /// </summary>
        public static string GetUdiType(UmbracoObjectTypes objectType)
            => Attributes.TryGetValue(objectType, out var a) ? a.UdiType : null;

        /// <summary>
        /// Gets the object type of a udi entity type, or Unknown.
        /// </summary>
        public static UmbracoObjectTypes GetUmbracoObjectType(string udiType)
            => Attributes.FirstOrDefault(x => x.Value.UdiType != null && string.Equals(x.Value.UdiType, udiType, StringComparison.OrdinalIgnoreCase)).Key;
    }
}
