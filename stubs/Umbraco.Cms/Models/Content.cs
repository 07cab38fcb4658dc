// Stand-in for the host CMS: documents, media and members.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A document, with its template, schedule and published state per culture.
    /// </summary>
    public class Content : ContentBase, IContent
    {
        private readonly Dictionary<string, DateTime> _publishedCultures = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private ContentScheduleCollection _schedule = new ContentScheduleCollection();

        public Content(string name, int parentId, IContentType contentType, string culture = null)
            : base(name, parentId, contentType, culture)
        { }

        public Content(string name, IContent parent, IContentType contentType, string culture = null)
            : base(name, parent, contentType, culture)
        { }

        public IContentType ContentType => (IContentType) ContentTypeBase;

        public int? TemplateId { get; set; }

        /// <summary>
        /// Setting this or the other plain properties here records no change, unlike Umbraco's
        /// Content, which tracks its changed properties.
        /// </summary>
        public bool Published { get; set; }

        public bool Edited { get; set; }

        public bool Blueprint { get; set; }

        public DateTime? PublishDate { get; set; }

        public string PublishName { get; set; }

        public IEnumerable<string> PublishedCultures => _publishedCultures.Keys.ToList();

        public ContentScheduleCollection ContentSchedule
        {
            get => _schedule;
            set => _schedule = value ?? new ContentScheduleCollection();
        }

        public DateTime? GetPublishDate(string culture)
            => culture != null && _publishedCultures.TryGetValue(culture, out var date) ? date : (DateTime?) null;

        /// <summary>
        /// Copies the edited values of a culture (with the invariant values) to the published values.
        /// A culture that has no name cannot be published.
        /// </summary>
        public bool PublishCulture(string culture = "*")
        {
            var now = DateTime.Now;
            if (!ContentType.VariesByCulture() || culture == "*")
            {
                if (ContentType.VariesByCulture())
                {
                    foreach (var c in AvailableCultures.ToList())
                        _publishedCultures[c] = now;
                }
                foreach (var property in Properties)
                    property.PublishValues();
            }
            else
            {
                if (string.IsNullOrEmpty(culture) || !CultureInfos.ContainsKey(culture))
                    return false;
                _publishedCultures[culture] = now;
                foreach (var property in Properties)
                {
                    if (property.PropertyType.VariesByCulture())
                        property.PublishValues(culture);
                    else
                        property.PublishValues(null);
                }
            }
            PublishName = Name;
            PublishDate = now;
            return true;
        }

        /// <summary>
        /// Clears the published values of a culture; "*" or invariant content clears them all.
        /// </summary>
        public void UnpublishCulture(string culture = "*")
        {
            if (!ContentType.VariesByCulture() || culture == "*")
            {
                _publishedCultures.Clear();
                foreach (var property in Properties)
                    property.UnpublishValues();
                return;
            }
            _publishedCultures.Remove(culture);
            foreach (var property in Properties.Where(x => x.PropertyType.VariesByCulture()))
                property.UnpublishValues(culture);
        }
    }

    /// <summary>
    /// A media item.
    /// </summary>
    public class Media : ContentBase, IMedia
    {
        public Media(string name, int parentId, IMediaType mediaType)
            : base(name, parentId, mediaType)
        { }

        public Media(string name, IMedia parent, IMediaType mediaType)
            : base(name, parent, mediaType)
        { }

        public IMediaType ContentType => (IMediaType) ContentTypeBase;
    }

    /// <summary>
    /// A member, with its login and approval data.
    /// </summary>
    public class Member : ContentBase, IMember
    {
        public Member(string name, string email, string username, IMemberType contentType, bool isApproved = true)
            : base(name, Constants.System.Root, contentType)
        {
            Email = email;
            Username = username;
            IsApproved = isApproved;
        }

        public IMemberType ContentType => (IMemberType) ContentTypeBase;

        public string ContentTypeAlias => ContentTypeBase.Alias;

        public string Username { get; set; }

        public string Email { get; set; }

        public string RawPasswordValue { get; set; }

        public string Comments { get; set; }

        public bool IsApproved { get; set; }

        public bool IsLockedOut { get; set; }
    }
}
