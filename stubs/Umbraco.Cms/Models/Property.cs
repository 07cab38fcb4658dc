// Stand-in for the host CMS: a property of a content item, holding its edited and published values per culture and segment.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A property of a content item.
    /// </summary>
    public class Property : EntityBase
    {
        private readonly List<PropertyValue> _values = new List<PropertyValue>();

        public Property(PropertyType propertyType)
        {
            PropertyType = propertyType ?? throw new ArgumentNullException(nameof(propertyType));
        }

        public PropertyType PropertyType { get; }

        public string Alias => PropertyType.Alias;

        /// <summary>
        /// Gets the values held, one per culture and segment.
        /// </summary>
        public IReadOnlyCollection<PropertyValue> Values => _values.AsReadOnly();

        /// <summary>
        /// Gets the edited value, or the published one, for a culture and segment.
        /// </summary>
        public object GetValue(string culture = null, string segment = null, bool published = false)
        {
            var pvalue = Find(culture, segment);
            if (pvalue == null) return null;
            return published ? pvalue.PublishedValue : pvalue.EditedValue;
        }

        /// <summary>
        /// Sets the edited value for a culture and segment.
        /// </summary>
        public void SetValue(object value, string culture = null, string segment = null)
        {
            culture = Normalize(culture);
            segment = Normalize(segment);
            if (!PropertyType.SupportsVariation(culture, segment))
                throw new NotSupportedException($"Variation \"{culture ?? "null"},{segment ?? "null"}\" is not supported by the property type \"{Alias}\".");
            var pvalue = Find(culture, segment);
            if (pvalue == null)
            {
                pvalue = new PropertyValue { Culture = culture, Segment = segment };
                _values.Add(pvalue);
            }
            pvalue.EditedValue = value;
        }

        /// <summary>
        /// Copies edited values to published values; "*" stands for every culture or segment.
        /// </summary>
        public void PublishValues(string culture = "*", string segment = "*")
        {
            foreach (var pvalue in Matching(culture, segment))
                pvalue.PublishedValue = pvalue.EditedValue;
        }

        /// <summary>
        /// Clears published values; "*" stands for every culture or segment.
        /// </summary>
        public void UnpublishValues(string culture = "*", string segment = "*")
        {
            foreach (var pvalue in Matching(culture, segment))
                pvalue.PublishedValue = null;
        }

        private IEnumerable<PropertyValue> Matching(string culture, string segment)
        {
            return _values.Where(x => (culture == "*" || string.Equals(x.Culture, Normalize(culture), StringComparison.OrdinalIgnoreCase))
                                      && (segment == "*" || string.Equals(x.Segment, Normalize(segment), StringComparison.OrdinalIgnoreCase))).ToList();
        }

        private PropertyValue Find(string culture, string segment)
        {
            culture = Normalize(culture);
            segment = Normalize(segment);
            return _values.FirstOrDefault(x => string.Equals(x.Culture, culture, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(x.Segment, segment, StringComparison.OrdinalIgnoreCase));
        }

        private static string Normalize(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

        /// <summary>
        /// One value of a property, for a culture and segment (null for invariant).
        /// </summary>
        public class PropertyValue
        {
            public string Culture { get; internal set; }

            public string Segment { get; internal set; }

            public object EditedValue { get; internal set; }

            public object PublishedValue { get; internal set; }
        }
    }

    /// <summary>
    /// The properties of a content item, found by alias.
    /// </summary>
    public class PropertyCollection : Collection<Property>
    {
        public PropertyCollection()
        { }

        public PropertyCollection(IEnumerable<Property> properties)
        {
            foreach (var property in properties ?? Enumerable.Empty<Property>())
                Add(property);
        }

        public Property this[string alias] => this.FirstOrDefault(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string alias) => this[alias] != null;

        public bool TryGetValue(string alias, out Property property)
        {
            property = this[alias];
            return property != null;
        }
    }
}
