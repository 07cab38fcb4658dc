using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Generic pickers replaces an int referencing an Umbraco item (i.e. media, content) and replaces its value with a Udi in comma separated list.
    /// </summary>
    [HideFromTypeFinder]
    public class GenericNodeIdPickerValueConnector : ValueConnectorBase
    {
        /// <summary>
        /// This is used to turn int ids into keys and keys back into ids, through the context
        /// cache.
        /// </summary>
        private readonly IEntityService _entityService;

        /// <inheritdoc />
        public override IEnumerable<string> PropertyEditorAliases { get; } = Enumerable.Empty<string>();
        

        public GenericNodeIdPickerValueConnector(IEntityService entityService)
        {
            _entityService = entityService;
        }

        #region Sync

        /// <summary>
        /// Each int becomes a document or media Udi. For example, "1061,x,1062" gives two Udis
        /// joined by a comma and two dependencies.
        /// </summary>
        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var intIds = new List<int>();
            // A value that is neither an int nor a string gives an empty string rather than null.
            if (!TryGetValues(value, intIds))
                return string.Empty;

            var udis = new List<Udi>();
            foreach (var id in intIds)
            {
                // for now we support content and media.
                // if the property editor is a label/textbox where the value is an id
                // there is no sure way to detect what entity type has been conveyed.
                var attempt = contextCache.GetEntityKeyById(_entityService, id, UmbracoObjectTypes.Document);
                if (attempt.Success)
                {
                    var udi = new GuidUdi("document", attempt.Result);
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Match));
                    udis.Add(udi);
                    continue;
                }

                attempt = contextCache.GetEntityKeyById(_entityService, id, UmbracoObjectTypes.Media);
                if (attempt.Success)
                {
                    var udi = new GuidUdi("media", attempt.Result);
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Match));
                    udis.Add(udi);
                    continue;
                }

                // One id that is neither a document nor media fails the whole property, not just
                // that id.
                throw new NotSupportedException("GenericNodeIdPickerValueConnector does not support content of provided type. Supported types are: " + string.Join(",", new[] { UmbracoObjectTypes.Document, UmbracoObjectTypes.Media }));
            }

            return string.Join(",", udis);
        }

        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            var intIds = new List<int>();

            // empty means empty
            value = string.IsNullOrEmpty(value) ? string.Empty : value;
            // An empty value splits into one empty piece, which fails to parse, so the result is
            // an empty string.
            foreach (var udiValue in value.Split(','))
            {
                if (!GuidUdi.TryParse(udiValue, out var guidUdi)) continue;
                // Udis with an empty Guid are skipped, not looked up.
                if (guidUdi.Guid == Guid.Empty) continue;

                // if value is found in the artifact but the node doesn't existing in the cms then the UmbracoObjectTypes value will be 'Unknown'
                var attempt = contextCache.GetEntityIdByKey(_entityService, guidUdi.Guid, guidUdi.EntityType.ToUmbracoObjectType());
                // Udis that do not resolve are dropped silently. For example, three Udis with one
                // missing node give two ids.
                if (attempt.Success)
                    intIds.Add(attempt.Result);
            }

            // The result is a comma-joined string of ints, such as "1061,1062", not a list.
            return string.Join(",", intIds);
        }

        private static bool TryGetValues(object value, List<int> intIds)
        {
            int intId;
            // A boxed int yields exactly one id.
            if (value is int)
            {
                intId = (int)value;
                intIds.Add(intId);
                return true;
            }

            var strValue = value as string;
            if (strValue == null)
                return false;

            // Pieces that do not parse are skipped, so "12, 13,x" gives 12 and 13. This still
            // returns true even when nothing parsed.
            foreach (var sval in strValue.Split(',')) // assume comma separated if a string
                if (int.TryParse(sval, out intId)) // int ref
                    intIds.Add(intId);
            return true;
        }
        #endregion
    }
}
