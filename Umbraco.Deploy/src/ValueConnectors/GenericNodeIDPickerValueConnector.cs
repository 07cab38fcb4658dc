/*
 * Converts picker values that hold integer node ids into comma-separated GUID UDIs on export, and
 * converts them back on import. GetValue accepts an int or a comma-separated string of ids. It
 * looks up each id first as a document and then as media through the entity service, records a
 * dependency for each id it finds, and drops ids that match neither. SetValue reverses this: it
 * parses each UDI and resolves its GUID back to an int id, again trying document before media. It
 * then writes the joined ids to the content property.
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
    // Handles "property editors" that store simple node ids, either documents or medias,
    // by converting them to UDIs.
    public class GenericNodeIdPickerValueConnector : IValueConnector
    {
        private readonly IEntityService _entityService;

        public GenericNodeIdPickerValueConnector(IEntityService entityService)
        {
            if (entityService == null) throw new ArgumentNullException(nameof(entityService));
            _entityService = entityService;
        }

        /// <summary>
        /// The only alias is the empty string. The property is virtual, so a derived class can
        /// supply real editor aliases.
        /// </summary>
        public virtual IEnumerable<string> PropertyEditorAliases => new[] { string.Empty };

        public virtual string GetValue(Property property, ICollection<ArtifactDependency> dependencies)
        {
            var nodes = new List<int>();
            // An int yields one id. A string such as "12,,34,x" splits into "12", "34" and "x",
            // and "x" fails to parse, which leaves ids 12 and 34. Any other value, including null,
            // returns null rather than an empty string.
            if (property.Value is int)
                nodes.Add((int)property.Value);
            else if (property.Value is string)
                foreach (var nodeIdAsString in ((string)property.Value)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(nodeIdAsString, out var nodeId))
                        nodes.Add(nodeId);
                }
            else
                return null;

            var udis = new List<Udi>();
            foreach (var id in nodes)
            {
                // try to return as content
                var attempt = _entityService.GetKeyForId(id, UmbracoObjectTypes.Document);
                // The document lookup wins: an id found as a document is emitted as a document
                // UDI, and continue skips the media lookup.
                if (attempt.Success)
                {
                    var udi = new GuidUdi(Constants.UdiEntityType.Document, attempt.Result);                   
                    // Each resolved node is added as an Exist-mode dependency alongside its UDI.
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                    udis.Add(udi);

                    continue;
                }

                // try to return as media
                attempt = _entityService.GetKeyForId(id, UmbracoObjectTypes.Media);
                if (attempt.Success)
                {
                    var udi = new GuidUdi(Constants.UdiEntityType.Media, attempt.Result);
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                    udis.Add(udi);

                    continue;
                }                
            }

            // Ids that match neither type are silently left out, so when none resolve the result
            // is an empty string, not null.
            return String.Join(",", udis);
        }

        public virtual void SetValue(IContentBase content, string alias, string value)
        {
            var nodes = new List<int>();
            // A null value is treated as empty, so the property is then set to an empty string.
            value = value ?? string.Empty;

            foreach (var valueAsString in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens that do not parse as GUID UDIs are skipped.
                if (GuidUdi.TryParse(valueAsString, out GuidUdi udi) == false) continue;
                if (udi.Guid == Guid.Empty) continue;

                // try and get as content
                var attempt = _entityService.GetIdForKey(udi.Guid, UmbracoObjectTypes.Document);
                // Media is tried only when the document lookup fails, the same order GetValue
                // uses.
                if (attempt.Success == false)
                {
                    // try and get as media
                    attempt = _entityService.GetIdForKey(udi.Guid, UmbracoObjectTypes.Media);

                    // otherwise, ignore
                }

                if (attempt.Success)
                    nodes.Add(attempt.Result);
            }

            // Resolved ids are joined, so 1051 and 1060 become "1051,1060". The value is written
            // even when no id resolved.
            content.SetValue(alias, String.Join(",", nodes));
        }
    }
}
