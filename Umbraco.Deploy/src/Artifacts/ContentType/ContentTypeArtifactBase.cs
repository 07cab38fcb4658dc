using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts.ContentType
{
    /// <summary>
    /// Represents a content type artifact.
    /// </summary>
    public abstract class ContentTypeArtifactBase : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentTypeArtifactBase"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        protected ContentTypeArtifactBase(GuidUdi udi)
            : base(udi)
        {
            // Created here so a new artifact never starts with null permissions and its flags can
            // be set directly. All flags start false and AllowedChildContentTypes starts null, but
            // the public setter can still replace the whole object with null.
            Permissions = new ContentTypePermissions();
        }

        /// <summary>
        /// Gets or sets the entity key.
        /// </summary>
        [ChecksumIgnore, JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Gets or sets the thumbnail.
        /// </summary>
        public string Thumbnail { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the content-type is a container.
        /// </summary>
        public bool IsContainer { get; set; }

        /// <summary>
        /// Gets the permissions.
        /// </summary>
        public ContentTypePermissions Permissions { get; set; }

        /// <summary>
        /// Gets or sets the parent Udi.
        /// </summary>
        public GuidUdi Parent { get; set; }

        /// <summary>
        /// Gets or sets the Udis of the composition content types.
        /// </summary>
        public IEnumerable<GuidUdi> CompositionContentTypes { get; set; }

        /// <summary>
        /// Gets or sets the property groups.
        /// </summary>
        public IEnumerable<PropertyGroup> PropertyGroups { get; set; }

        /// <summary>
        /// Gets or sets the property types.
        /// </summary>
        public IEnumerable<PropertyType> PropertyTypes { get; set; }

        /// <summary>
        /// Represents a property group.
        /// </summary>
        public class PropertyGroup
        {
            /// <summary>
            /// Gets or sets the group's Key (GUID).
            /// </summary>
            public Guid Key { get; set; }

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the sort order.
            /// </summary>
            public int SortOrder { get; set; }

            /// <summary>
            /// Gets or sets the type of the value.
            /// </summary>
            public short Type { get; set; }

            /// <summary>
            /// Gets or sets the alias.
            /// </summary>
            public string Alias { get; set; }

            /// <summary>
            /// Gets the properties types.
            /// </summary>
            public PropertyType[] PropertyTypes { get; set; }
        }

        /// <summary>
        /// Represents a property type.
        /// </summary>
        public class PropertyType
        {
            /// <summary>
            /// Gets or sets the property type's Key (GUID).
            /// </summary>
            public Guid Key { get; set; }

            /// <summary>
            /// Gets or sets the alias.
            /// </summary>
            public string Alias { get; set; }

            /// <summary>
            /// Gets or sets the data type Udi.
            /// </summary>
            public GuidUdi DataType { get; set; }

            /// <summary>
            /// Gets or sets the description.
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the property value is mandatory.
            /// </summary>
            public bool Mandatory { get; set; }

            /// <summary>
            /// Gets or sets the lack of value validation message.
            /// </summary>
            public string MandatoryMessage { get; set; }

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the sort order.
            /// </summary>
            public int SortOrder { get; set; }

            /// <summary>
            /// Gets or sets the validation regular expression.
            /// </summary>
            public string Validation { get; set; }

            /// <summary>
            /// Gets or sets the invalid value validation message.
            /// </summary>
            public string ValidationMessage { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the property can vary by culture.
            /// </summary>
            public bool VariesByCulture { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the property can vary by segment.
            /// </summary>
            public bool VariesBySegment { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the label should be shown on top (for editing).
            /// </summary>
            public bool LabelOnTop { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether members can edit the value.
            /// </summary>
            public bool MemberCanEdit { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the value should be shown on member profile pages.
            /// </summary>
            public bool ViewOnProfile { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the value should be considered sensitive and not be available to use as parameter data.
            /// </summary>
            public bool IsSensitive { get; set; }
        }

        /// <summary>
        /// Represents content type permissions.
        /// </summary>
        public class ContentTypePermissions
        {
            /// <summary>
            /// Gets a value indicating whether we can vary properties by culture.
            /// </summary>
            public bool AllowVaryingByCulture { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether we can vary properties by segment.
            /// </summary>
            public bool AllowVaryingBySegment { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the type is allowed at root.
            /// </summary>
            public bool AllowedAtRoot { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether the type is an element type.
            /// </summary>
            public bool IsElementType { get; set; }

            /// <summary>
            /// Gets or sets the Udis of content types that can be used to create content based on this content type
            /// or, for document types, if null or empty, anything can be used.
            /// </summary>
            public IEnumerable<GuidUdi> AllowedChildContentTypes { get; set; }
        }
    }
}
