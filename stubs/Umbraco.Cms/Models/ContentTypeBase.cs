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

        /// <summary>
        /// The alias is stored exactly as given in this stub, unlike Umbraco, which cleans the
        /// alias into a safe alias form when it is set.
        /// </summary>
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

        public override bool PropertyTypeExists(string alias)
            => CompositionPropertyTypes.Any(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));
    }
}
