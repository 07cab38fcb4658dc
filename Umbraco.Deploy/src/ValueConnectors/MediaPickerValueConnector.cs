/*
 * Maps the multiple media picker's comma-separated media ids to media GUID UDIs on export, and
 * back again on import. GetValue resolves each parsable id as media only, adds an Exist-mode
 * dependency for each resolved item, and joins the UDIs. SetValue parses each UDI, resolves its
 * GUID back to a media id, and writes the joined ids to the named property. Tokens that fail to
 * parse or resolve are dropped in both directions, so only resolvable media survive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.ValueConnectors
{
    /// <summary>
    /// Provides a value connector for the (built-in) <c>Umbraco.MultipleMediaPicker</c> data editor.
    /// </summary>
    /// <remarks>
    /// <para>Value string is comma-separated medias IDs.</para>
    /// </remarks>
    public class MediaPickerValueConnector : IValueConnector
    {
        private readonly IEntityService _entityService;

        public MediaPickerValueConnector(IEntityService entityService)
        {
            if (entityService == null) throw new ArgumentNullException(nameof(entityService));
            _entityService = entityService;
        }

        public virtual IEnumerable<string> PropertyEditorAliases => new[] { "Umbraco.MultipleMediaPicker" };

        public virtual string GetValue(Property property, ICollection<ArtifactDependency> dependencies)
        {
            // Only string values are handled; null or an int returns null, whereas the generic
            // node-id connector also accepts a single int.
            if ((property.Value is string) == false) return null;

            var value = (string) property.Value;
            var medias = new List<Udi>();

            foreach (var mediaIdAsString in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // For "1100, 1200,abc", int.TryParse accepts " 1200" because its default style
                // allows surrounding whitespace, while "abc" is skipped.
                if (int.TryParse(mediaIdAsString, out int mediaId) == false) continue;

                // map id to key
                var attempt = _entityService.GetKeyForId(mediaId, UmbracoObjectTypes.Media);
                // Ids not found as media are skipped; there is no document fallback.
                if (attempt.Success == false) continue;
                var udi = new GuidUdi(Constants.UdiEntityType.Media, attempt.Result);

                dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));

                medias.Add(udi);
            }

            // Yields an empty string when nothing resolves.
            return String.Join(",", medias);
        }

        public virtual void SetValue(IContentBase content, string alias, string value)
        {
            var medias = new List<int>();
            // A null value becomes empty, so the property is cleared to an empty string.
            value = value ?? string.Empty;

            foreach (var valueAsString in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // ignore invalid values
                if (GuidUdi.TryParse(valueAsString, out GuidUdi udi) == false) continue;
                if (udi.Guid == Guid.Empty) continue;

                // get the media
                var attempt = _entityService.GetIdForKey(udi.Guid, UmbracoObjectTypes.Media);
                // Keys that cannot be resolved to a media id are dropped.
                if (attempt == false) continue;
                medias.Add(attempt.Result);
            }

            // Joins the resolved ids, so 1100 and 1200 become "1100,1200".
            content.SetValue(alias, String.Join(",", medias));
        }
    }
}
