/*
 * Rewrites each macro tag found in rich text. MacroPattern finds the tag, and AttributePattern
 * splits out its attributes. The macroAlias attribute picks the macro through the context cache.
 * Each attribute that names a macro property goes through ReplaceAttributeValue, which swaps local
 * picker ids for udis. ToArtifact collects the macro and the picked items as dependencies.
 * FromArtifact runs the same rewrite but passes a list that is thrown away, so ids are still
 * converted and nothing is recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Handles the macros of rich text values (&lt;?UMBRACO_MACRO macroAlias="..." param="..." /&gt;): the macro is a
    /// dependency, and parameters whose editor picks content or media have their local integer ids turned into udis.
    /// </summary>
    public class MacroParser : MacroParserBase
    {
        private const string MacroAliasAttribute = "macroAlias";

        /// <summary>
        /// The lazy attributes group and the optional slash keep a closing "/&gt;" out of the
        /// captured attributes.
        /// </summary>
        private static readonly Regex MacroPattern = new Regex(@"<\?UMBRACO_MACRO\b(?<attributes>[^>]*?)/?>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        /// <summary>
        /// Only double-quoted values are read; a name may hold letters, digits, underscores and
        /// hyphens.
        /// </summary>
        private static readonly Regex AttributePattern = new Regex(@"(?<name>[\w\-]+)\s*=\s*""(?<value>[^""]*)""",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // editors whose values are comma-separated content or media ids, with the object type of the ids
        private static readonly Dictionary<string, UmbracoObjectTypes> PickerEditors = new Dictionary<string, UmbracoObjectTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "Umbraco.ContentPicker", UmbracoObjectTypes.Document },
            { Constants.PropertyEditors.Aliases.MultiNodeTreePicker, UmbracoObjectTypes.Document },
            { Constants.PropertyEditors.Aliases.MediaPicker, UmbracoObjectTypes.Media },
            { "Umbraco.MultipleMediaPicker", UmbracoObjectTypes.Media }
        };

        private readonly IEntityService _entityService;
        private readonly IMacroService _macroService;

        /// <summary>
        /// Initializes a new instance of the <see cref="MacroParser"/> class.
        /// </summary>
        public MacroParser(IEntityService entityService, IMacroService macroService)
        {
            _entityService = entityService;
            _macroService = macroService;
        }

        /// <inheritdoc/>
        public override string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache)
            => ReplaceMacros(value, dependencies, Direction.ToArtifact, contextCache);

        /// <inheritdoc/>
        public override string FromArtifact(string value, IContextCache contextCache)
            => ReplaceMacros(value, new List<Udi>(), Direction.FromArtifact, contextCache);

        /// <inheritdoc/>
        public override string ReplaceAttributeValue(string value, string editorAlias, ICollection<Udi> dependencies, Direction direction, IContextCache contextCache)
        {
            // Values of editors missing from PickerEditors, and blank values, come back unchanged.
            if (string.IsNullOrWhiteSpace(value) || editorAlias == null || PickerEditors.TryGetValue(editorAlias, out var objectType) == false)
                return value;

            // Empty entries are removed before trimming, so "1061, 1062" gives two items, and the
            // list is joined again without spaces.
            var items = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            for (var i = 0; i < items.Count; i++)
            {
                if (int.TryParse(items[i], out var id))
                {
                    // a local id means nothing in another environment: use the udi of the item
                    var key = contextCache.GetEntityKeyById(_entityService, id, objectType);
                    // An id with no matching item stays as written and, through continue, adds no
                    // dependency.
                    if (key.Success == false) continue;
                    items[i] = Udi.Create(objectType == UmbracoObjectTypes.Media ? Constants.UdiEntityType.Media : Constants.UdiEntityType.Document, key.Result).ToString();
                }

                // Items that were already udis also count as dependencies, but only on the way to
                // an artifact.
                if (direction == Direction.ToArtifact && Udi.TryParse(items[i], out var udi))
                    dependencies.Add(udi);
            }

            return string.Join(",", items);
        }

        private string ReplaceMacros(string value, ICollection<Udi> dependencies, Direction direction, IContextCache contextCache)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            return MacroPattern.Replace(value, match =>
            {
                var attributes = AttributePattern.Matches(match.Groups["attributes"].Value).Cast<Match>()
                    .Select(x => new KeyValuePair<string, string>(x.Groups["name"].Value, x.Groups["value"].Value))
                    .ToList();

                // The default KeyValuePair has a null Value, so a tag without macroAlias gets a
                // null alias and is skipped.
                var alias = attributes.FirstOrDefault(x => x.Key.Equals(MacroAliasAttribute, StringComparison.OrdinalIgnoreCase)).Value;
                var macro = alias == null ? null : contextCache.GetMacroByAlias(_macroService, alias);
                // an unknown macro is left as it is
                if (macro == null) return match.Value;

                // The macro's udi is added before any picked item's udi.
                if (direction == Direction.ToArtifact)
                    dependencies.Add(macro.GetUdi());

                var text = new StringBuilder("<?UMBRACO_MACRO");
                foreach (var attribute in attributes)
                {
                    var attributeValue = attribute.Value;
                    // Attribute names match property aliases case-insensitively; attributes with
                    // no matching property are copied unchanged.
                    var property = macro.Properties.Values.FirstOrDefault(x => x.Alias.Equals(attribute.Key, StringComparison.OrdinalIgnoreCase));
                    if (property != null)
                        attributeValue = ReplaceAttributeValue(attributeValue, property.EditorAlias, dependencies, direction, contextCache);
                    text.Append(' ').Append(attribute.Key).Append("=\"").Append(attributeValue).Append('"');
                }

                // Every rebuilt tag is self-closing with double-quoted values, even if the source
                // ended with ">" alone.
                return text.Append(" />").ToString();
            });
        }
    }
}
