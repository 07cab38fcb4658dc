/*
 * Converts content items to deploy artifacts and back. When building an artifact, MapToArtifact
 * copies the shared fields and records dependencies on the parent, the content types and the
 * languages. MapArtifactProperties then serializes each property into a dictionary keyed by alias,
 * then by culture (the empty string for invariant), and each entry holds a value plus optional
 * segment values. When applying an artifact, MapContentProperties reads that same dictionary and
 * writes the values back onto the content, clearing culture variants the artifact omits. Each
 * property type's value connector does the per-value conversion, and the context cache is handed
 * through to it and to the user and language lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Connectors.ServiceConnectors.Wrappers;
using Umbraco.Deploy.Connectors.ValueConnectors;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    public abstract partial class ContentConnectorBase<TArtifact, TContent> : ServiceConnectorBase<TArtifact, GuidUdi, ArtifactDeployState<TArtifact, TContent>>
        where TArtifact : ContentArtifactBase
        where TContent : IContentBase
    {
        /// <summary>
        /// Resolved per property type in both directions; each connector turns one stored value
        /// into an artifact string (adding dependencies) and back.
        /// </summary>
        private readonly ValueConnectorCollection _valueConnectors;
        /// <summary>
        /// Dictionary key for the value with no culture; the serializing and applying code both map
        /// a null or empty culture to it, so writes and reads meet on the same key.
        /// </summary>
        private const string NoCultureArtifactDictionaryKey = "";
        protected readonly IUserService UserService;
        protected readonly IContentTypeService ContentTypeService;
        protected readonly IMediaTypeService MediaTypeService;
        protected readonly ILocalizationService LocalizationService;

        /// <summary>
        /// MapToArtifact calls this for both the item and its parent and uses the returned type's
        /// UDI as a dependency.
        /// </summary>
        [Obsolete("Inherit from ContentConnectorBase2<TArtifact, TContent> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected abstract IContentTypeComposition GetContentType(TContent content);
        /// <summary>
        /// MapToArtifact loads the parent by integer id through this; a null result aborts mapping
        /// with an EnvironmentException.
        /// </summary>
        [Obsolete("Inherit from ContentConnectorBase2<TArtifact, TContent> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected abstract TContent GetContent(int id);

        protected ContentConnectorBase(ValueConnectorCollection valueConnectors, IUserService userService, IContentTypeService contentTypeService, IMediaTypeService mediaTypeService, ILocalizationService localizationService)
        {
            _valueConnectors = valueConnectors;
            UserService = userService;
            ContentTypeService = contentTypeService;
            MediaTypeService = mediaTypeService;
            LocalizationService = localizationService;
        }

        #region Artifact

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected void MapContentProperties(TContent content, IEnumerable<PropertyType> propertyTypes,
            IDictionary<string, IDictionary<string, PropertyValueWithSegments>> artifactProperties, bool currentContentIsPublished,
            List<string> culturesToProcess)
            => MapContentProperties(content, propertyTypes, artifactProperties, currentContentIsPublished, culturesToProcess, PassThroughCache.Instance);

        /// <summary>
        /// Applies artifact property values onto content, one property type at a time; an empty
        /// culturesToProcess means every culture is applied.
        /// </summary>
        protected void MapContentProperties(TContent content, IEnumerable<PropertyType> propertyTypes,
            IDictionary<string, IDictionary<string, PropertyValueWithSegments>> artifactProperties, bool currentContentIsPublished,
            IEnumerable<string> culturesToProcess,
            IContextCache contextCache)
        {
            // Snapshot of the cultures the content currently has, taken before any property
            // changes, used to blank variants the artifact does not carry.
            List<string> cultures = content.CultureInfos.Values.Select(x => x.Culture).ToList();

            foreach (var propertyType in propertyTypes)
            {
                UpdatePropertyType(content, artifactProperties, currentContentIsPublished, propertyType, cultures,
                    culturesToProcess, contextCache);
            }
        }

        private void UpdatePropertyType(TContent content,
            IDictionary<string, IDictionary<string, PropertyValueWithSegments>> artifactProperties,
            bool currentContentIsPublished, PropertyType propertyType, IEnumerable<string> cultures, IEnumerable<string> culturesToProcess,
            IContextCache contextCache)
        {
            // Artifact keys are looked up by the InvariantFormat alias while the content property
            // is fetched by the raw alias; property types absent from the artifact are left
            // untouched.
            var propertyAlias = propertyType.Alias.InvariantFormat();
            if (artifactProperties.ContainsKey(propertyAlias) == false)
            {
                return;
            }

            // The artifact names a property the content lacks, so mapping stops instead of
            // silently dropping the value.
            if (content.Properties.TryGetValue(propertyType.Alias, out Property contentProperty) == false)
            {
                throw new InvalidOperationException("Could not retrieve propertyType for alias " + propertyType.Alias + ".");
            }

            IDictionary<string, PropertyValueWithSegments> artifactPropertyValues = artifactProperties[propertyAlias];

            // the template might not provide a value for everything
            // but we cannot just skip them, else they would not be updated
            if (propertyType.VariesByCulture())
            {
                // Runs before SetVariantPropertyValue so cleared cultures can then be overwritten.
                // Example: content has en-US and da-DK, artifact holds only en-US; da-DK is set to
                // null and en-US is then written from the artifact.
                SetNonExistingCultureVariant(cultures, artifactPropertyValues, contentProperty, culturesToProcess);
            }

            SetVariantPropertyValue(artifactPropertyValues, contentProperty, propertyType, currentContentIsPublished, culturesToProcess, contextCache);
        }

        private static void SetNonExistingCultureVariant(IEnumerable<string> cultures, IDictionary<string, PropertyValueWithSegments> artifactPropertyValues, Property currentProperty, IEnumerable<string> culturesToProcess)
        {
            foreach (var culture in cultures)
            {
                if (ShouldProcessCulture(culture, culturesToProcess) && !artifactPropertyValues.ContainsKey(culture))
                {
                    currentProperty.SetValue((object)null, culture);
                }
            }
        }

        /// <summary>
        /// Iterates the artifact's culture keys rather than the content's, so a culture present
        /// only in the artifact is still written.
        /// </summary>
        private void SetVariantPropertyValue(IDictionary<string, PropertyValueWithSegments> artifactPropertyValues, Property currentProperty, PropertyType propertyType, bool currentContentIsPublished, IEnumerable<string> culturesToProcess,  IContextCache contextCache)
        {
            // One connector serves every culture and segment of this property.
            var valueConnector = _valueConnectors.Get(propertyType);

            foreach (var culture in artifactPropertyValues.Keys)
            {
                if (!ShouldProcessCulture(culture, culturesToProcess))
                {
                    continue;
                }

                // A null or empty culture reads the empty-string key. Because the culture filter
                // is applied first, a non-empty culturesToProcess without "" skips the invariant
                // entry.
                var artifactPropertyValue = string.IsNullOrEmpty(culture)
                    ? artifactPropertyValues[NoCultureArtifactDictionaryKey]
                    : artifactPropertyValues[culture];

                // The current published or draft value (per currentContentIsPublished) is passed
                // to the connector alongside the artifact value.
                var currentValue = string.IsNullOrEmpty(culture)
                    ? currentProperty.GetValue(null, null, currentContentIsPublished)
                    : currentProperty.GetValue(culture, null, currentContentIsPublished);

                // Skips only when both are null. Example: artifact null and current "x" still
                // calls the connector with null; the "" placeholder for segment-only cultures is
                // not null, so it is also converted.
                if (artifactPropertyValue.Value != null || currentValue != null)
                {
                    var value = valueConnector.FromArtifact(artifactPropertyValue.Value, propertyType, currentValue, contextCache);
                    // A null segment writes the unsegmented value for this culture.
                    currentProperty.SetValue(value, culture, null);
                }

                // treat segmented values separately. They are separate PropertyValue instances but not sent as separate
                // PropertyValueWithSegments only PropertyValueWithSegments.Segments.
                if (artifactPropertyValue.Segments != null)
                {
                    // Segment values are converted with a null current value; segments on the
                    // content that the artifact lacks are not cleared here.
                    foreach (var (segment, serialized) in artifactPropertyValue.Segments)
                    {
                        var value = valueConnector.FromArtifact(serialized, propertyType, null, contextCache);
                        currentProperty.SetValue(value, culture, segment);
                    }
                }
            }
        }

        /// <summary>
        /// Example: empty list returns true for any culture; ["en-US"] returns true for "en-US" and
        /// false for "da-DK" or "".
        /// </summary>
        protected static bool ShouldProcessCulture(string culture, IEnumerable<string> culturesToProcess)
        {
            return culturesToProcess.Any() == false || culturesToProcess.InvariantContains(culture);
        }
        #endregion

        #region To artifact

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected void MapToArtifact(TArtifact art, TContent content, ICollection<ArtifactDependency> dependencies)
            => MapToArtifact(art, content, dependencies, PassThroughCache.Instance);

        /// <summary>
        /// Maps the fields common to documents, media and members, and adds the dependencies on the
        /// parent, the content types and the languages of the item.
        /// </summary>
        protected void MapToArtifact(TArtifact art, TContent content, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            art.Name = content.Name;
            art.SortOrder = content.SortOrder;
            art.CreateDate = content.CreateDate;
            art.Trashed = content.Trashed;
            // Creator is null when the user lookup returns nothing.
            art.Creator = contextCache.GetUserById(UserService, content.CreatorId)?.Username;

            // Items at the root have no parent and so get no parent or parent-type dependency.
            if (content.ParentId > 0) // not for root items
            {
                var parent = GetContent(content.ParentId);
                if (parent == null)
                    throw new EnvironmentException("Could not find parent with id " + content.ParentId + ".");
                // Assumes the parent's UDI is a GuidUdi; the cast throws otherwise.
                art.Parent = (GuidUdi) parent.GetUdi();
                // The parent has to exist and match on the target before this item can be placed under it,
                // and the parent's content type with it.
                dependencies.Add(new ArtifactDependency(art.Parent, true, ArtifactDependencyMode.Match));
                dependencies.Add(new ArtifactDependency(GetContentType(parent).GetUdi(), true, ArtifactDependencyMode.Exist));
            }

            // The item's own content type must exist on the target.
            art.ContentType = GetContentType(content).GetUdi();
            dependencies.Add(new ArtifactDependency(art.ContentType, true, ArtifactDependencyMode.Exist));

            AddLanguageDependencies(content, dependencies, contextCache);
        }

        /// <summary>
        /// Adds one Match dependency per culture the content has, on the language resolved by ISO
        /// code through the cache.
        /// </summary>
        private void AddLanguageDependencies(TContent content, ICollection<ArtifactDependency> dependencies, IContextCache contextItemCache)
        {
            foreach (var cultureInfo in content.CultureInfos)
            {
                var udi = contextItemCache.GetLanguageByIsoCode(LocalizationService, cultureInfo.Culture).GetUdi();
                dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Match));
            }
        }

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected IDictionary<string, IDictionary<string, PropertyValueWithSegments>> MapArtifactProperties(PropertyCollection properties, ICollection<ArtifactDependency> dependencies, bool published) => MapArtifactProperties(properties, dependencies, published, PassThroughCache.Instance);

        /// <summary>
        /// Builds the alias → culture key → value dictionary that MapContentProperties later reads;
        /// value connectors append to dependencies as they serialize, and published selects
        /// published over edited values.
        /// </summary>
        protected IDictionary<string, IDictionary<string, PropertyValueWithSegments>> MapArtifactProperties(PropertyCollection properties, ICollection<ArtifactDependency> dependencies, bool published, IContextCache contextCache)
        {
            var propertyCollection = new Dictionary<string, IDictionary<string, PropertyValueWithSegments>>();
            foreach (var property in properties)
            {
                AddProperty(property, dependencies, published, propertyCollection, contextCache);
            }

            return propertyCollection;
        }

        private void AddProperty(Property property, ICollection<ArtifactDependency> dependencies,
            bool published, IDictionary<string, IDictionary<string, PropertyValueWithSegments>> propertyCollection, IContextCache contextCache)
        {
            var valueConnector = _valueConnectors.Get(property.PropertyType);

            // we need the underlying datasets to map with variation, but otherwise a property contains all the current values
            propertyCollection.Add(property.Alias, new Dictionary<string, PropertyValueWithSegments>());
            // Only properties varying by neither culture nor segment take the single-value path.
            var useInvariant = !PropertyVariesByCulture(property) && !PropertyVariesBySegment(property);

            if (useInvariant)
            {
                // if property varies neither by culture nor segment, has only 1 value which is invariant
                SerializeNonVariantValue(dependencies, published, propertyCollection, property, valueConnector, contextCache);
            }
            else
            {
                // deal with cultures and segments
                foreach (var propertyValue in property.Values)
                {
                    // Every stored value, including ones with a null culture, is merged into the
                    // entry for its culture key.
                    AddPropertyValue(dependencies, published, propertyValue, valueConnector, property, propertyCollection, contextCache);
                }
            }
        }

        private static bool PropertyVariesByCulture(Property property) => property.PropertyType.VariesByCulture();
        private static bool PropertyVariesBySegment(Property property) => property.PropertyType.VariesBySegment();

        /// <summary>
        /// Merges one stored value into its culture entry: an unsegmented value sets Value, a
        /// segmented one is appended to Segments.
        /// </summary>
        private static void AddPropertyValue(ICollection<ArtifactDependency> dependencies, bool published, Property.PropertyValue propertyValue, IValueConnector valueConnector, Property property, IDictionary<string, IDictionary<string, PropertyValueWithSegments>> propertyCollection, IContextCache contextCache)
        {
            // get published or draft value (based on published is param)
            var value = published ? propertyValue.PublishedValue : propertyValue.EditedValue;

            // A null or empty culture maps to the empty-string key, matching the applying side.
            var cultureKey = string.IsNullOrEmpty(propertyValue.Culture) ? NoCultureArtifactDictionaryKey : propertyValue.Culture;
            var valueString = valueConnector.ToArtifact(value, property.PropertyType, dependencies, contextCache);

            var propertyValues = propertyCollection[property.Alias];
            var segment = propertyValue.Segment;

            // if there is no corresponding culture entry yet, create a new one
            if (propertyValues.Keys.Any(p => p == cultureKey) == false)
            {
                propertyValues.Add(cultureKey, new PropertyValueWithSegments
                {
                    Value = string.Empty,
                    Segments = null
                });
            }

            // segments must remain distinct property values, yet they can have models as values which prevents serialization
            // so they are separated when serialized here but need to be serialized at the property level directly
            if (segment == null)
            {
                // Overwrites the "" placeholder with the serialized unsegmented value.
                propertyValues[cultureKey].Value = valueString;
            }
            else
            {
                if (propertyValues[cultureKey].Segments == null)
                {
                    // Created on first segment only, so Segments stays null for unsegmented
                    // cultures and the null check when applying skips them.
                    propertyValues[cultureKey].Segments = new List<(string segment,string value)>();
                }

                propertyValues[cultureKey].Segments.Add((propertyValue.Segment, valueString));
            }
        }

        private static void SerializeNonVariantValue(ICollection<ArtifactDependency> dependencies, bool published, IDictionary<string, IDictionary<string, PropertyValueWithSegments>> propertyCollection, Property property,
            IValueConnector valueConnector, IContextCache contextCache)
        {
            // Reads the single invariant value directly instead of iterating Values.
            var value = property.GetValue(null, null, published);
            var strValue = valueConnector.ToArtifact(value, property.PropertyType, dependencies, contextCache);

            propertyCollection[property.Alias].Add(NoCultureArtifactDictionaryKey, new PropertyValueWithSegments
            {
                Value = strValue,
                Segments = null
            });
        }
        #endregion

    }
}
