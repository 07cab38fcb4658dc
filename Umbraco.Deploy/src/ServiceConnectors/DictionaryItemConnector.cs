/*
 * Connects Umbraco dictionary items to the deploy pipeline: it turns an item into an artifact that
 * carries its parent as a dependency, expands UDI ranges into item UDIs, and writes incoming
 * artifacts back through the localization service. ProcessInit runs first for each artifact. It
 * looks up the existing item by Guid, records in the deploy context the Guids of items whose key
 * is changing, and rejects a new item whose key is already held by another Guid. Pass 1 checks
 * languages, saves the item under its key or a temporary suffixed key, and merges translations;
 * pass 2 puts back the artifact's real key if it differs. The context's Items dictionary keeps the
 * rename list and a cached key-to-Guid map, shared by every artifact handled with that context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Registers the "dictionary-item" UDI entity type with Guid identifiers; GetByKey and GetRange
    /// build UDIs from the same literal string.
    /// </summary>
    [UdiDefinition("dictionary-item", UdiType.GuidUdi)]
    public class DictionaryItemConnector : ServiceConnectorBase<DictionaryItemArtifact, GuidUdi, ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem>>, IUniqueIdentifyingServiceConnector
    {
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Display name for the open (root) range, returned by both public GetRange overloads.
        /// </summary>
        private const string OpenUdiName = "ALL DICTIONARY ITEMS";

        public DictionaryItemConnector(ILocalizationService localizationService)
        {
            if (localizationService == null) throw new ArgumentNullException(nameof(localizationService));
            _localizationService = localizationService;
        }

        #region Service connector

        /// <summary>
        /// Accepts any object but maps only IDictionaryItem; any other type throws
        /// InvalidEntityTypeException.
        /// </summary>
        public override DictionaryItemArtifact GetArtifact(object o)
        {
            var dictionaryItem = o as IDictionaryItem;
            if (dictionaryItem == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(dictionaryItem.GetUdi(), dictionaryItem);
        }

        /// <summary>
        /// Looks the item up by the UDI's Guid; when no item has that Guid, the private overload
        /// returns null.
        /// </summary>
        public override DictionaryItemArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            var dictionaryItem = _localizationService.GetDictionaryItemById(udi.Guid);
            return GetArtifact(udi, dictionaryItem);
        }

        /// <summary>
        /// Shared by both public overloads: a null item gives a null artifact, and the dependencies
        /// that Map collects are attached only after mapping finishes.
        /// </summary>
        private DictionaryItemArtifact GetArtifact(GuidUdi udi, IDictionaryItem dictionaryItem)
        {
            if (dictionaryItem == null)
                return null;

            // collect external dependencies
            var dependencies = new ArtifactDependencyCollection();

            // map to artifact
            var artifact = Map(udi, dictionaryItem, dependencies);

            artifact.Dependencies = dependencies;
            return artifact;
        }

        /// <summary>
        /// Runs before any pass and returns a state that starts at pass 1, which matches the first
        /// case in Process.
        /// </summary>
        public override ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> ProcessInit(DictionaryItemArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);
            var item = _localizationService.GetDictionaryItemById(art.Udi.Guid);

            // Keep list of renamed artifcats to avoid same keys colliding when processing.
            if (item != null && item.ItemKey != art.ItemKey)
            {
                // Uses the same context key that Pass1 reads, so a key held by an item being
                // renamed can be told apart from a real duplicate.
                var renames = context.Item<List<Guid>>("DictionaryItemConnector.Renames");
                if (renames == null)
                    context.Items["DictionaryItemConnector.Renames"] = renames = new List<Guid>();
                renames.Add(item.Key);
            }

            // Only items that do not exist yet are checked: an artifact with key "Welcome" and
            // Guid A, where "Welcome" already belongs to Guid B here, throws
            // ArtifactCollisionException naming B.
            if (item == null)
            {
                // check for collision
                var idByKey = GetByKey(context, art.ItemKey);
                if (idByKey != null && idByKey != art.Udi)
                    throw new ArtifactCollisionException(art, art.ItemKey, $"{{DictionaryItem {idByKey}}}");
            }

            return ArtifactDeployState.Create(art, item, this, 1);
        }

        /// <summary>
        /// Builds the key-to-Guid map from the service on first use and caches it in the context.
        /// Later artifacts reuse it, and this code never updates it after saves.
        /// </summary>
        private GuidUdi GetByKey(IDeployContext context, string key)
        {
            var key2Guid = context.Item<Dictionary<string, Guid>>("Umbraco.Deploy.ServiceConnectors.DictionaryItemConnector.Key2Guid");
            if (key2Guid == null)
            {
                key2Guid = _localizationService.GetDictionaryItemKeyMap();
                context.Items["Umbraco.Deploy.ServiceConnectors.DictionaryItemConnector.Key2Guid"] = key2Guid;
            }
            // An unknown key gives null; a known key gives a dictionary-item UDI built from the
            // mapped Guid.
            return key2Guid.TryGetValue(key, out Guid guid) == false ? null : new GuidUdi("dictionary-item", guid);
        }

        /// <summary>
        /// Two-pass state machine: pass 1 runs Pass1 and asks for pass 2, pass 2 runs Pass2 and
        /// ends with -1, and any other pass just ends.
        /// </summary>
        public override void Process(ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                case 1:
                    Pass1(state, context);
                    state.NextPass = 2;
                    break;
                case 2:
                    Pass2(state);
                    state.NextPass = -1;
                    break;
                default:
                    state.NextPass = -1;
                    break;
            }
        }

        // explode an entity UDI range into UDIs
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // The root UDI stands for all items. Each root item is always added, so "children" and
            // "this-and-children" give the same result here, as do the two descendant selectors.
            if (range.Udi.IsRoot)
            {
                foreach (var root in _localizationService.GetRootDictionaryItems())
                {
                    udis.Add(root.GetUdi());

                    // The selector is validated inside the loop, so when there are no root items
                    // nothing is added and an invalid selector is not rejected.
                    EnsureSelector(range.Selector, ValidOpenSelectors);
                    switch (range.Selector)
                    {
                        case "this-and-children":
                        case "children":
                            udis.AddRange(_localizationService.GetDictionaryItemChildren(root.Key).Select(x => x.GetUdi()));
                            break;
                        case "this-and-descendants":
                        case "descendants":
                            udis.AddRange(_localizationService.GetDictionaryItemDescendants(root.Key).Select(x => x.GetUdi()));
                            break;
                        default:
                            throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                    }
                }
            }
            else
            {
                // A non-root range names one item by Guid; all five selectors are accepted, and an
                // item that is missing yields nothing.
                var dictionaryItem = _localizationService.GetDictionaryItemById(((GuidUdi)range.Udi).Guid);

                // if there is no entity at the specified UDI, then nothing to do
                if (dictionaryItem == null) return;

                switch (range.Selector)
                {
                    case "this":
                        udis.Add(dictionaryItem.GetUdi());
                        break;
                    case "this-and-children":
                        udis.Add(dictionaryItem.GetUdi());
                        udis.AddRange(_localizationService.GetDictionaryItemChildren(dictionaryItem.Key).Select(x => x.GetUdi()));
                        break;
                    case "this-and-descendants":
                        udis.Add(dictionaryItem.GetUdi());
                        udis.AddRange(_localizationService.GetDictionaryItemDescendants(dictionaryItem.Key).Select(x => x.GetUdi()));
                        break;
                    case "children":
                        udis.AddRange(_localizationService.GetDictionaryItemChildren(dictionaryItem.Key).Select(x => x.GetUdi()));
                        break;
                    case "descendants":
                        udis.AddRange(_localizationService.GetDictionaryItemDescendants(dictionaryItem.Key).Select(x => x.GetUdi()));
                        break;
                    default:
                        throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                }
            }
        }

        // get an entity UDI range matching a string entity identifier and an umbraco selector
        // validates the uid, resolves the entity, returns its range
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            int id;
            // The identifier must parse as an integer. -1 means the open range over all items, and
            // any other number is looked up as an integer item id.
            if (int.TryParse(sid, out id) == false) throw new ArgumentException("Invalid identifier.", nameof(sid));

            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("dictionary-item"), OpenUdiName, selector);
            }

            var dictionaryItem = _localizationService.GetDictionaryItemById(id);
            if (dictionaryItem == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));
            return GetRange(dictionaryItem, selector);
        }

        // get an entity UDI range matching an UDI and an umbraco selector
        // validates the uid, resolves the entity, returns its range
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // The root UDI gives the open range and accepts only the open selectors.
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var dictionaryItem = _localizationService.GetDictionaryItemById(udi.Guid);
            if (dictionaryItem == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));
            return GetRange(dictionaryItem, selector);

        }

        /// <summary>
        /// "this" is excluded because the root range has no single entity of its own.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-children", "children", "this-and-descendants", "descendants" };

        /// <summary>
        /// The range's display name is the item's key, not its Guid.
        /// </summary>
        private static NamedUdiRange GetRange(IDictionaryItem e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.ItemKey, selector);
        }
        #endregion

        private void Pass1(ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> state, IDeployContext context)
        {
            // Every source ISO code must be installed here, while extra local languages are
            // allowed: source en-US and da-DK against a local en-US only throws.
            var destinationLanguages = _localizationService.GetAllLanguages().Select(x => x.IsoCode);
            var sourceLanguages = state.Artifact.Translations.Select(x => x.LanguageIsoCode);

            if (destinationLanguages.ContainsAll(sourceLanguages) == false)
            {
                throw new InvalidOperationException("Languages in source and destination site do not match.");
            }

            var renames = context.Item<List<Guid>>("DictionaryItemConnector.Renames");

            var itemKey = state.Artifact.ItemKey;
            // This applies when creating, or when the key changes. If another item already holds
            // the key, it throws unless the rename list exists and lacks that item's Guid.
            // Otherwise a suffix is added: key "Welcome" with sequence 10 becomes "Welcome__000A".
            if (state.Entity == null || state.Entity.ItemKey != itemKey)
            {
                var existing = _localizationService.GetDictionaryItemByKey(itemKey);
                if (existing != null)
                {
                    if (renames != null && renames.Contains(existing.Key) == false)
                        throw new InvalidOperationException("Cannot create dictionary item with duplicate ItemKey: " + itemKey);

                    itemKey = itemKey + "__" + context.NextSeq().ToString("X4");
                }
            }

            if (state.Entity == null)
            {
                // A new item keeps the artifact's Guid, so its UDI is the same in both
                // environments. It starts with an empty-string translation for every local
                // language, which the loop below then overwrites.
                state.Entity = new DictionaryItem(state.Artifact.ParentId, itemKey) { Key = state.Artifact.Udi.Guid };
                // ReSharper disable once PossibleMultipleEnumeration
                state.Entity.Translations = _localizationService.GetAllLanguages().Select(
                        language => new DictionaryTranslation(language, string.Empty))
                    .Cast<IDictionaryTranslation>()
                    .ToList();
            }
            else
            {
                state.Entity.ItemKey = itemKey;
                state.Entity.ParentId = state.Artifact.ParentId;
            }

            // Languages are fetched only if a translation is missing from the entity.
            Lazy<ILanguage[]> languages = new Lazy<ILanguage[]>(() => _localizationService.GetAllLanguages().ToArray());

            // build a list of missing language values, where the language is actually installed
            var newDictionaryItems = new List<IDictionaryTranslation>();
            // A translation that matches by ISO code has its value overwritten; an unmatched one
            // is created with the artifact translation's Key. First cannot miss here because the
            // language check above passed.
            foreach (var artifactTranslation in state.Artifact.Translations)
            {
                var existingItem =
                    state.Entity.Translations.FirstOrDefault(
                        x => x.Language.IsoCode == artifactTranslation.LanguageIsoCode);
                if (existingItem != null)
                {
                    existingItem.Value = artifactTranslation.Value;
                }
                else
                {
                    // ReSharper disable once PossibleMultipleEnumeration
                    var language =
                        languages.Value.First(
                            x => x.IsoCode == artifactTranslation.LanguageIsoCode);
                    newDictionaryItems.Add(new DictionaryTranslation(language, artifactTranslation.Value, artifactTranslation.Key));
                }
            }

            //add the missing ones to the collection now
            if (newDictionaryItems.Any())
            {
                // Concat appends the new translations after the existing ones instead of replacing
                // them.
                state.Entity.Translations =
                    state.Entity.Translations.Concat(newDictionaryItems);
            }

            // First save, which may use the temporary suffixed key.
            _localizationService.Save(state.Entity);
        }

        /// <summary>
        /// Returns without saving when the key already matches the artifact's. Otherwise it makes a
        /// second save that sets the artifact's key over any temporary suffix.
        /// </summary>
        private void Pass2(ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> dart)
        {
            if (dart.Entity.ItemKey == dart.Artifact.ItemKey)
                return;

            //NOTE: This will be the second time this is saved for this entity.
            dart.Entity.ItemKey = dart.Artifact.ItemKey;

            _localizationService.Save(dart.Entity);
        }

        // maps an Umbraco entity to an artifact
        private DictionaryItemArtifact Map(GuidUdi udi, IDictionaryItem dictionaryItem, ICollection<ArtifactDependency> dependencies)
        {
            // beware! the artifact MUST have the proper UDI

            var artifact = new DictionaryItemArtifact(udi);

            // map the clr types, already deploy-ready
            Mapper.Map(dictionaryItem, artifact);

            // map external dependencies
            if (artifact.ParentId.HasValue)
            {
                // A parent that resolves becomes an Exist-mode dependency; a ParentId that does
                // not resolve adds no dependency.
                var parent = _localizationService.GetDictionaryItemById(artifact.ParentId.Value);
                if (parent != null)
                    dependencies.Add(new ArtifactDependency(parent.GetUdi(), true, ArtifactDependencyMode.Exist));
            }

            return artifact;
        }

        /// <summary>
        /// The item key is the unique identifier; artifacts of any other type throw.
        /// </summary>
        public string GetUniqueIdentifier(IArtifact artifact)
        {
            var dictionaryItemArtifact = artifact as DictionaryItemArtifact;
            if (!(artifact is DictionaryItemArtifact))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");
            return dictionaryItemArtifact.ItemKey;
        }
    }
}
