// Stand-in for the host CMS: the data shared by documents, media and members.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// Holds a content item: its content type, property values and culture names.
    /// </summary>
    public abstract class ContentBase : TreeEntityBase, IContentBase
    {
        private readonly PropertyCollection _properties = new PropertyCollection();

        protected ContentBase(string name, int parentId, IContentTypeComposition contentType, string culture = null)
        {
            ContentTypeBase = contentType ?? throw new ArgumentNullException(nameof(contentType));
            ParentId = parentId;
            SetCultureName(name, culture);
            if (!string.IsNullOrEmpty(culture) && contentType.VariesByCulture())
                Name = name;
        }

        protected ContentBase(string name, IContentBase parent, IContentTypeComposition contentType, string culture = null)
            : this(name, parent?.Id ?? Constants.System.Root, contentType, culture)
        {
            if (parent != null)
                SetParent(parent);
        }

        /// <summary>
        /// Gets the content type of the item.
        /// </summary>
        protected IContentTypeComposition ContentTypeBase { get; private set; }

        public int ContentTypeId => ContentTypeBase.Id;

        public int WriterId { get; set; }

        /// <summary>
        /// Gets the properties; a property type added to the content type since gets its property here.
        /// </summary>
        public PropertyCollection Properties
        {
            get
            {
                foreach (var propertyType in ContentTypeBase.CompositionPropertyTypes)
                {
                    if (!_properties.Contains(propertyType.Alias))
                        _properties.Add(new Property(propertyType));
                }
                return _properties;
            }
        }

        public ContentCultureInfosCollection CultureInfos { get; } = new ContentCultureInfosCollection();

        public IEnumerable<string> AvailableCultures => CultureInfos.Keys;

        public string GetCultureName(string culture)
        {
            if (string.IsNullOrEmpty(culture)) return Name;
            return CultureInfos.TryGetValue(culture, out var infos) ? infos.Name : null;
        }

        /// <summary>
        /// Sets the name for a culture; a null or empty culture sets the invariant name, a null name removes the culture.
        /// </summary>
        public void SetCultureName(string value, string culture)
        {
            if (string.IsNullOrEmpty(culture))
            {
                Name = value;
                return;
            }
            if (!ContentTypeBase.VariesByCulture())
                throw new NotSupportedException("Content type does not vary by culture.");
            if (string.IsNullOrWhiteSpace(value))
                CultureInfos.Remove(culture);
            else
                CultureInfos.AddOrUpdate(culture, value, DateTime.Now);
        }

        public bool HasProperty(string propertyTypeAlias) => Properties.Contains(propertyTypeAlias);

        public object GetValue(string propertyTypeAlias, string culture = null, string segment = null, bool published = false)
            => Properties.TryGetValue(propertyTypeAlias, out var property) ? property.GetValue(culture, segment, published) : null;

        public void SetValue(string propertyTypeAlias, object value, string culture = null, string segment = null)
        {
            if (!Properties.TryGetValue(propertyTypeAlias, out var property))
                throw new InvalidOperationException($"No property type exists with alias \"{propertyTypeAlias}\".");
            property.SetValue(value, culture, segment);
        }
    }
}
