// Stand-in for the host CMS: the interfaces of content items (documents, media, members).
using System;
using System.Collections.Generic;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A content item: a tree entity of a content type, with property values.
    /// </summary>
    public interface IContentBase : IUmbracoEntity
    {
        int ContentTypeId { get; }

        int WriterId { get; set; }

        PropertyCollection Properties { get; }

        /// <summary>
        /// Gets the names of the item per culture (empty when the item does not vary).
        /// </summary>
        ContentCultureInfosCollection CultureInfos { get; }

        IEnumerable<string> AvailableCultures { get; }

        string GetCultureName(string culture);

        void SetCultureName(string value, string culture);

        bool HasProperty(string propertyTypeAlias);

        object GetValue(string propertyTypeAlias, string culture = null, string segment = null, bool published = false);

        void SetValue(string propertyTypeAlias, object value, string culture = null, string segment = null);
    }

    /// <summary>
    /// A document.
    /// </summary>
    public interface IContent : IContentBase
    {
        IContentType ContentType { get; }

        int? TemplateId { get; set; }

        bool Published { get; set; }

        bool Edited { get; set; }

        bool Blueprint { get; set; }

        DateTime? PublishDate { get; set; }

        string PublishName { get; set; }

        /// <summary>
        /// Gets the cultures that are published (empty when the item does not vary).
        /// </summary>
        IEnumerable<string> PublishedCultures { get; }

        ContentScheduleCollection ContentSchedule { get; set; }

        DateTime? GetPublishDate(string culture);

        /// <summary>
        /// Marks values as published for a culture ("*" for all, or for invariant content).
        /// </summary>
        bool PublishCulture(string culture = "*");

        /// <summary>
        /// Clears the published values of a culture ("*" for all, or for invariant content).
        /// </summary>
        void UnpublishCulture(string culture = "*");
    }

    /// <summary>
    /// A media item.
    /// </summary>
    public interface IMedia : IContentBase
    {
        IMediaType ContentType { get; }
    }

    /// <summary>
    /// A member.
    /// </summary>
    public interface IMember : IContentBase
    {
        IMemberType ContentType { get; }

        string ContentTypeAlias { get; }

        string Username { get; set; }

        string Email { get; set; }

        string RawPasswordValue { get; set; }

        string Comments { get; set; }

        bool IsApproved { get; set; }

        bool IsLockedOut { get; set; }
    }
}
