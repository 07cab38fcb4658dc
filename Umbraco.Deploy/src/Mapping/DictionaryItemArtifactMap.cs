/*
 * Registers two mappings with the Umbraco mapper. A dictionary item becomes an artifact keyed by
 * its Udi. Its translations are then mapped one by one through the second definition, which copies
 * the key, the value and the language ISO code.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Mapping;
using Umbraco.Core.Models;
using Umbraco.Deploy.Artifacts;

namespace Umbraco.Deploy.Mapping
{
    public class DictionaryItemArtifactMap : IMapDefinition
    {
        public void DefineMaps(UmbracoMapper mapper)
        {
            mapper.Define<IDictionaryItem, DictionaryItemArtifact>(
                (source, context) => new DictionaryItemArtifact(source.GetUdi()),
                (source, target, context) =>
                {
                    target.ItemKey = source.ItemKey;
                    target.ParentId = source.ParentId;
                    if (source.Translations != null)
                    {
                        // A null source list leaves Translations at whatever the artifact
                        // constructor set; otherwise each entry goes through the translation map
                        // defined below.
                        target.Translations = context.Map<IEnumerable<DictionaryItemArtifact.DictionaryTranslation>>(source.Translations);
                    }
                });

            mapper.Define<IDictionaryTranslation, DictionaryItemArtifact.DictionaryTranslation>(
                (source, context) => new DictionaryItemArtifact.DictionaryTranslation(),
                (source, target, context) =>
                {
                    target.Key = source.Key;
                    target.LanguageIsoCode = source.Language.IsoCode;
                    target.Value = source.Value;
                });
        }
    }
}
