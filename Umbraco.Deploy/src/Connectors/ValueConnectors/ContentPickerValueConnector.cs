/*
 * Converts a content picker value to and from its deploy artifact form. Both directions accept
 * only a string that parses as a GuidUdi of the document entity type whose Guid the context cache
 * reports as existing, and anything else becomes null. On export the accepted Udi is also added to
 * the dependencies in Match mode, which ties the picked document to the artifact.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Replaces a master id by its Udi
    /// </summary>
    public class ContentPickerValueConnector : ValueConnectorBase
    {
        /// <summary>
        /// Passed to the context cache so it can check that a picked document exists.
        /// </summary>
        private readonly IEntityService _entityService;

        /// <inheritdoc />
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "Umbraco.ContentPicker" };

        public ContentPickerValueConnector(IEntityService entityService)
        {
            _entityService = entityService;
        }

        #region Sync

        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var strValue = value as string;
            // A value that is not a string, such as an int, fails this test, so the method returns
            // null and adds no dependency.
            if (strValue != null && TryParseAndValidateUdi(strValue, out var udi, contextCache))
            {
                dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Match));
                return udi.ToString();
            }
            return null;
        }

        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            // A Udi whose document does not exist here, or that is not a document Udi, clears the
            // value to null.
            if (TryParseAndValidateUdi(value, out var udi, contextCache) == false)
                return null;
            // Returns the GuidUdi object itself, while ToArtifact returns its string form.
            return udi;
        }

        private bool TryParseAndValidateUdi(string value, out GuidUdi udi, IContextCache contextCache)
        {
            // must be a GuidUdi and reference an existing document
            // warn: the picker can be pointing to another entity type!
            if (GuidUdi.TryParse(value, out udi) && udi.EntityType == Constants.UdiEntityType.Document &&
                contextCache.EntityExists(_entityService, udi.Guid))
                return true;

            // Reset because GuidUdi.TryParse may already have filled udi with a parsed but
            // rejected value, such as a media Udi.
            udi = null;
            return false;
        }

        #endregion
    }
}
