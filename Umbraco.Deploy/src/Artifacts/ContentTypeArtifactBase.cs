using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Represents a deployed content type.
    /// </summary>
    /// <remarks>
    /// <para>For the time being, the suite deals with the following content types: Document Types,
    /// Media Types, and Member Types. They all share a common base representation.</para>
    /// </remarks>
    public abstract class ContentTypeArtifactBase : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Shared by document, media and member types; the Udi guid is the type key.
        /// </summary>
        protected ContentTypeArtifactBase(GuidUdi udi)
            : base(udi)
        { }

        // Udi is the content type Guid

        /// <summary>
        /// Gets the content type unique key.
        /// </summary>
        /// <remarks>
        /// <para>Equal to its Udi Guid.</para>
        /// </remarks>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets or sets the content type icon.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Gets or sets the content type thumbnail.
        /// </summary>
        public string Thumbnail { get; set; }

        /// <summary>
        /// Gets or sets the content type description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the content type is allowed at root.
        /// </summary>
        public bool AllowedAtRoot { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the content type is a container.
        /// </summary>
        public bool IsContainer { get; set; }

        // for parent and allowed content types: the service deal with the content types ids,
        // so we have to convert them into Guid-based Udi

        /// <summary>
        /// Gets or sets the Udi of the parent content type.
        /// </summary>
        public GuidUdi Parent { get; set; }

        /// <summary>
        /// Gets or sets the Udis of the allowed child content types.
        /// </summary>
        public IEnumerable<GuidUdi> AllowedChildContentTypes { get; set; }

        /// <summary>
        /// Gets or sets the Udis of the compositions content type.
        /// </summary>
        /// <remarks>
        /// <para>Actually this is the local composition property, since "compositions" in
        /// Umbraco reflect the recursive composition of composition content types.</para>
        /// </remarks>
        public IEnumerable<GuidUdi> CompositionContentTypes { get; set; }

        /// <summary>
        /// Gets or sets the content type property groups.
        /// </summary>
        public IEnumerable<PropertyGroup> PropertyGroups { get; set; }

        /// <summary>
        /// Gets or sets the local content type property types.
        /// </summary>
        /// <remarks>
        /// <para>Local properties are defined directly on the content type.</para>
        /// </remarks>
        public IEnumerable<PropertyType> PropertyTypes { get; set; }

        #region PropertyGroup and PropertyType Data Contracts

        // property groups and property types have a key that CANNOT be changed: we cannot remove a group
        // and create another one with the same name instead, because the key changes, and that breaks the
        // whole model. So... we need a GUID to track changes on field names. And as generating a GUID out
        // of (tabname, fieldname) would not resist changes to the content type... I have elected to add
        // guids to the whole thing, which in addition bypasses the 900 bytes limit in indexes.

        public class PropertyGroup
        {
            /// <summary>
            /// Gets or sets the property group unique key.
            /// </summary>
            /// <remarks>
            /// <para>Groups with same key on both sides get updated, else created.</para>
            /// </remarks>
            public Guid Key { get; set; }

            /// <summary>
            /// Gets or sets the property group name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the property group sort order.
            /// </summary>
            public int SortOrder { get; set; }

            /// <summary>
            /// Gets or sets the local property types of the property group.
            /// </summary>
            public PropertyType[] PropertyTypes { get; set; }
        }

        /// <summary>
        /// The key, not the alias, decides whether a property is updated or created.
        /// </summary>
        public class PropertyType
        {
            /// <summary>
            /// Gets or sets the part type unique key.
            /// </summary>
            /// <remarks>
            /// <para>Properties with same key on both sides get updated, else created.</para>
            /// </remarks>
            public Guid Key { get; set; }

            /// <summary>
            /// Gets or sets the property alias.
            /// </summary>
            public string Alias { get; set; }

            /// <summary>
            /// Gets or sets the Udi of the property data type.
            /// </summary>
            public GuidUdi DataType { get; set; }

            /// <summary>
            /// Gets or sets the description of the property.
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the property is mandatory.
            /// </summary>
            public bool Mandatory { get; set; }

            /// <summary>
            /// Gets or sets the name of the property.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the property sort order.
            /// </summary>
            public int SortOrder { get; set; }

            /// <summary>
            /// Gets or sets the property validation.
            /// </summary>
            public string Validation { get; set; }
        }

        #endregion
    }
}
