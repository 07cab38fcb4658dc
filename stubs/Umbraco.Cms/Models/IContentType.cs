// Stand-in for the host CMS: the interfaces of document, media and member types.
using System.Collections.Generic;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// The schema part shared by every content type.
    /// </summary>
    public interface IContentTypeBase : IUmbracoEntity
    {
        string Alias { get; set; }

        string Description { get; set; }

        string Icon { get; set; }

        string Thumbnail { get; set; }

        bool AllowedAsRoot { get; set; }

        bool IsContainer { get; set; }

        bool IsElement { get; set; }

        ContentVariation Variations { get; set; }

        IEnumerable<ContentTypeSort> AllowedContentTypes { get; set; }

        PropertyGroupCollection PropertyGroups { get; set; }

        /// <summary>
        /// Gets the property types of this type (grouped or not), without compositions.
        /// </summary>
        IEnumerable<PropertyType> PropertyTypes { get; }

        IEnumerable<PropertyType> NoGroupPropertyTypes { get; set; }

        bool SupportsPublishing { get; }

        bool VariesByCulture();

        bool VariesBySegment();

        bool PropertyTypeExists(string alias);
    }

    /// <summary>
    /// A content type that can be composed of other content types.
    /// </summary>
    public interface IContentTypeComposition : IContentTypeBase
    {
        IEnumerable<IContentTypeComposition> ContentTypeComposition { get; set; }

        /// <summary>
        /// Gets the property types of this type and of all its compositions.
        /// </summary>
        IEnumerable<PropertyType> CompositionPropertyTypes { get; }

        IEnumerable<PropertyGroup> CompositionPropertyGroups { get; }

        IEnumerable<string> CompositionAliases();

        IEnumerable<int> CompositionIds();
    }

    /// <summary>
    /// A document type.
    /// </summary>
    public interface IContentType : IContentTypeComposition
    {
        IEnumerable<ITemplate> AllowedTemplates { get; set; }

        ITemplate DefaultTemplate { get; }

        int DefaultTemplateId { get; }

        void SetDefaultTemplate(ITemplate template);
    }

    /// <summary>
    /// A media type.
    /// </summary>
    public interface IMediaType : IContentTypeComposition
    {
    }

    /// <summary>
    /// A member type, with per-property member permissions.
    /// </summary>
    public interface IMemberType : IContentTypeComposition
    {
        bool MemberCanEditProperty(string propertyTypeAlias);

        bool MemberCanViewProperty(string propertyTypeAlias);

        bool IsSensitiveProperty(string propertyTypeAlias);

        void SetMemberCanEditProperty(string propertyTypeAlias, bool value);

        void SetMemberCanViewProperty(string propertyTypeAlias, bool value);

        void SetIsSensitiveProperty(string propertyTypeAlias, bool value);
    }
}
