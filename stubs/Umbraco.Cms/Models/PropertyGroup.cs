// Stand-in for the host CMS: a group (tab) of property types, and its collection.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A named group of property types.
    /// </summary>
    public class PropertyGroup : EntityBase
    {
        private PropertyTypeCollection _propertyTypes;

        public PropertyGroup()
            : this(new PropertyTypeCollection(false))
        { }

        public PropertyGroup(PropertyTypeCollection propertyTypeCollection)
        {
            PropertyTypes = propertyTypeCollection;
        }

        public string Name { get; set; }

        public string Alias { get; set; }

        /// <summary>
        /// Gets or sets the kind of group (0 for a plain group).
        /// </summary>
        public short Type { get; set; }

        public int SortOrder { get; set; }

        public PropertyTypeCollection PropertyTypes
        {
            get => _propertyTypes;
            set => _propertyTypes = value ?? new PropertyTypeCollection(false);
        }
    }

    /// <summary>
    /// An ordered collection of property groups.
    /// </summary>
    public class PropertyGroupCollection : Collection<PropertyGroup>
    {
        public PropertyGroupCollection()
        { }

        public PropertyGroupCollection(IEnumerable<PropertyGroup> groups)
        {
            foreach (var group in groups ?? Enumerable.Empty<PropertyGroup>())
                Add(group);
        }
    }
}
