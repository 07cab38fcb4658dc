// Stand-in for the host CMS: the data of content types, with their groups, property types and compositions.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// Holds the schema of a content type.
    /// </summary>
    public abstract class ContentTypeBase : TreeEntityBase, IContentTypeBase
    {
        private PropertyGroupCollection _propertyGroups = new PropertyGroupCollection();
        private PropertyTypeCollection _noGroupPropertyTypes;
        private IEnumerable<ContentTypeSort> _allowedContentTypes = new List<ContentTypeSort>();

        protected ContentTypeBase(int parentId)
        {
            ParentId = parentId;
            _noGroupPropertyTypes = new PropertyTypeCollection(SupportsPublishing);
        }

        public string Alias { get; set; }

        public string Description { get; set; }

        public string Icon { get; set; }

        public string Thumbnail { get; set; }

        public bool AllowedAsRoot { get; set; }

        public bool IsContainer { get; set; }

        public bool IsElement { get; set; }

        public ContentVariation Variations { get; set; }

        public IEnumerable<ContentTypeSort> AllowedContentTypes
        {
            get => _allowedContentTypes;
            set => _allowedContentTypes = value?.ToList() ?? new List<ContentTypeSort>();
        }

        public PropertyGroupCollection PropertyGroups
        {
            get => _propertyGroups;
            set => _propertyGroups = value ?? new PropertyGroupCollection();
        }

        public IEnumerable<PropertyType> PropertyTypes
            => _noGroupPropertyTypes.Concat(_propertyGroups.SelectMany(x => x.PropertyTypes));

        public IEnumerable<PropertyType> NoGroupPropertyTypes
        {
            get => _noGroupPropertyTypes;
            set => _noGroupPropertyTypes = new PropertyTypeCollection(SupportsPublishing, value);
        }

        public abstract bool SupportsPublishing { get; }

        public bool VariesByCulture() => (Variations & ContentVariation.Culture) != 0;

        public bool VariesBySegment() => (Variations & ContentVariation.Segment) != 0;

        public virtual bool PropertyTypeExists(string alias)
            => PropertyTypes.Any(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));

        public bool AddPropertyGroup(string groupName)
        {
            if (_propertyGroups.Contains(groupName)) return false;
            _propertyGroups.Add(new PropertyGroup(SupportsPublishing)
            {
                Name = groupName,
                SortOrder = _propertyGroups.Count == 0 ? 0 : _propertyGroups.Max(x => x.SortOrder) + 1
            });
            return true;
        }

        public bool AddPropertyType(PropertyType propertyType, string propertyGroupName = null)
        {
            if (propertyType == null) throw new ArgumentNullException(nameof(propertyType));
            if (PropertyTypeExists(propertyType.Alias)) return false;
            if (string.IsNullOrWhiteSpace(propertyGroupName))
            {
                _noGroupPropertyTypes.Add(propertyType);
                return true;
            }
            AddPropertyGroup(propertyGroupName);
            _propertyGroups[propertyGroupName].PropertyTypes.Add(propertyType);
            return true;
        }
    }

    /// <summary>
    /// Holds a content type and the content types it is composed of.
    /// </summary>
    public abstract class ContentTypeCompositionBase : ContentTypeBase, IContentTypeComposition
    {
        private List<IContentTypeComposition> _compositions = new List<IContentTypeComposition>();

        protected ContentTypeCompositionBase(int parentId)
            : base(parentId)
        { }

        public IEnumerable<IContentTypeComposition> ContentTypeComposition
        {
            get => _compositions;
            set => _compositions = value?.ToList() ?? new List<IContentTypeComposition>();
        }

        public IEnumerable<PropertyType> CompositionPropertyTypes
            => PropertyTypes.Concat(_compositions.SelectMany(x => x.CompositionPropertyTypes))
                .GroupBy(x => x.Alias, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();

        public IEnumerable<PropertyGroup> CompositionPropertyGroups
            => PropertyGroups.Concat(_compositions.SelectMany(x => x.CompositionPropertyGroups)).Distinct().ToList();

        public IEnumerable<string> CompositionAliases()
            => _compositions.Select(x => x.Alias).Concat(_compositions.SelectMany(x => x.CompositionAliases())).Distinct();

        public IEnumerable<int> CompositionIds()
            => _compositions.Select(x => x.Id).Concat(_compositions.SelectMany(x => x.CompositionIds())).Distinct();

        public bool AddContentType(IContentTypeComposition contentType)
        {
            if (contentType == null || ContentTypeCompositionExists(contentType.Alias)) return false;
            if (contentType.ContentTypeCompositionExists(Alias))
                throw new InvalidOperationException($"Content type \"{contentType.Alias}\" is already composed of \"{Alias}\".");
            _compositions.Add(contentType);
            return true;
        }

        public bool RemoveContentType(string alias)
        {
            return _compositions.RemoveAll(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public bool ContentTypeCompositionExists(string alias)
            => _compositions.Any(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase) || x.ContentTypeCompositionExists(alias));

        public override bool PropertyTypeExists(string alias)
            => CompositionPropertyTypes.Any(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));
    }
}
