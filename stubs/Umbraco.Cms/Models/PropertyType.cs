// Stand-in for the host CMS: a property type (a field) of a content type, and its collection.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A property type of a content type: alias, name, data type and validation.
    /// </summary>
    public class PropertyType : EntityBase
    {
        public PropertyType(IDataType dataType, string propertyTypeAlias)
        {
            if (dataType == null) throw new ArgumentNullException(nameof(dataType));
            if (dataType.HasIdentity)
                DataTypeId = dataType.Id;
            DataTypeKey = dataType.Key;
            PropertyEditorAlias = dataType.EditorAlias;
            ValueStorageType = dataType.DatabaseType;
            Alias = propertyTypeAlias;
        }

        public PropertyType(string propertyEditorAlias, ValueStorageType valueStorageType, string propertyTypeAlias)
        {
            PropertyEditorAlias = propertyEditorAlias;
            ValueStorageType = valueStorageType;
            Alias = propertyTypeAlias;
        }

        /// <summary>
        /// The alias is stored exactly as given, also from both constructors, while the CMS's
        /// property type cleans the value into a safe alias when it is set.
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// These are plain auto-properties that record no change, whereas in the CMS each setter of
        /// a property type marks the property as changed for change tracking.
        /// </summary>
        public string Name { get; set; }

        public string Description { get; set; }

        public int DataTypeId { get; set; }

        public Guid DataTypeKey { get; set; }

        public string PropertyEditorAlias { get; set; }

        public ValueStorageType ValueStorageType { get; set; }

        public bool Mandatory { get; set; }

        public string MandatoryMessage { get; set; }

        public string ValidationRegExp { get; set; }

        public string ValidationRegExpMessage { get; set; }

        public bool LabelOnTop { get; set; }

        public int SortOrder { get; set; }

        public ContentVariation Variations { get; set; }

        public bool VariesByCulture() => (Variations & ContentVariation.Culture) != 0;

        public bool VariesBySegment() => (Variations & ContentVariation.Segment) != 0;

        /// <summary>
        /// Gets a value indicating whether a value may be stored for the culture and segment.
        /// </summary>
        public bool SupportsVariation(string culture, string segment)
        {
            if (!string.IsNullOrEmpty(culture) && culture != "*" && !VariesByCulture()) return false;
            if (!string.IsNullOrEmpty(segment) && segment != "*" && !VariesBySegment()) return false;
            return true;
        }
    }

    /// <summary>
    /// An ordered collection of property types, found by alias.
    /// </summary>
    public class PropertyTypeCollection : Collection<PropertyType>
    {
        public PropertyTypeCollection(bool supportsPublishing)
        {
            SupportsPublishing = supportsPublishing;
        }

        public PropertyTypeCollection(bool supportsPublishing, IEnumerable<PropertyType> propertyTypes)
            : this(supportsPublishing)
        {
            foreach (var propertyType in propertyTypes ?? Enumerable.Empty<PropertyType>())
                Add(propertyType);
        }

        public bool SupportsPublishing { get; }

        public PropertyType this[string alias] => this.FirstOrDefault(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string alias) => this[alias] != null;

        protected override void InsertItem(int index, PropertyType item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            var existing = this[item.Alias];
            if (existing != null && !ReferenceEquals(existing, item))
                throw new ArgumentException($"A property type with alias \"{item.Alias}\" is already in the collection.");
            if (existing == null)
                base.InsertItem(index, item);
        }
    }
}
