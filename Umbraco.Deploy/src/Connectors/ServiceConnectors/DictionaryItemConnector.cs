/*
 * Converts dictionary items to and from deploy artifacts and applies incoming artifacts in two
 * passes. ProcessInit looks up the local item by the artifact's Guid. When that item's ItemKey
 * differs, ProcessInit records its Guid in a shared "renames" list in the deploy context. It also
 * rejects a new item whose ItemKey already belongs to another Guid. Pass1 then creates or updates
 * the item, giving it a temporary suffixed key if its key is taken by an item being renamed, and
 * Pass2 restores the artifact's real ItemKey. Explode and GetRange expand or describe ranges,
 * where the root UDI stands for the root dictionary items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Mapping;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    [UdiDefinition(DeployConstants.EntityTypes.DictionaryItem, UdiType.GuidUdi)]
    public class DictionaryItemConnector : ServiceConnectorBase<DictionaryItemArtifact, GuidUdi, ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem>>, IUniqueIdentifyingServiceConnector
    {
        private readonly ILocalizationService _localizationService;
        private readonly UmbracoMapper _mapper;

        /// <summary>
        /// Selectors allowed on the open (root) UDI; "This" is absent because the root is not
        /// itself a dictionary item.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { DeployConstants.Selectors.ThisAndChildren, DeployConstants.Selectors.Children, DeployConstants.Selectors.ThisAndDescendants, DeployConstants.Selectors.Descendants };
        /// <summary>
        /// Display name of the open range returned by both GetRange overloads for the root.
        /// </summary>
        private const string OpenUdiName = "ALL DICTIONARY ITEMS";

        public DictionaryItemConnector(ILocalizationService localizationService, UmbracoMapper mapper)
        {
            _localizationService = localizationService;
            _mapper = mapper;
        }

        public override DictionaryItemArtifact GetArtifact(object o)
        {
            // get the entity, throw if it does not exist
            if (!(o is IDictionaryItem dictionaryItem)) throw new InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");

            var udi = dictionaryItem.GetUdi();
            return GetArtifact(udi, dictionaryItem);
        }

        /// <summary>
        /// Returns null when no item has the UDI's Guid, because the private overload returns null
        /// for a null item.
        /// </summary>
        public override DictionaryItemArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var dictionaryItem = _localizationService.GetDictionaryItemById(udi.Guid);

            return GetArtifact(udi, dictionaryItem);
        }

        /// <summary>
        /// The dependency collection is filled by Map, which adds the parent when there is one, and
        /// is then attached to the artifact.
        /// </summary>
        private DictionaryItemArtifact GetArtifact(GuidUdi udi, IDictionaryItem dictionaryItem)
        {
            if (dictionaryItem == null) return null;

            var dependencies = new ArtifactDependencyCollection();

            var artifact = Map(udi, dictionaryItem, dependencies);

            artifact.Dependencies = dependencies;

            return artifact;
        }

        /// <summary>
        /// Returns a deploy state whose first pass is 1; Process then moves it through pass 2.
        /// </summary>
        public override ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> ProcessInit(DictionaryItemArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var entity = _localizationService.GetDictionaryItemById(art.Udi.Guid);

            // An existing item whose ItemKey is changing is recorded so that Pass1 of another
            // artifact that wants this item's old key treats the clash as temporary rather than as
            // a duplicate.
            if (entity != null && entity.ItemKey != art.ItemKey)
            {
                var renames = context.Item<List<Guid>>("DictionaryItemConnector.Renames");
                if (renames == null) context.Items["DictionaryItemConnector.Renames"] = renames = new List<Guid>();
                renames.Add(entity.Key);
            }

            // Handle clashes with dictionary item keys
            if (entity == null)
            {
                // Only new items are checked here; for an item that exists locally, key clashes
                // are handled in Pass1.
                var conflictingEntityUdi = GetByKey(context, art.ItemKey);
                if (conflictingEntityUdi != null && conflictingEntityUdi != art.Udi)
                {
                    throw new ArtifactCollisionException(art, art.ItemKey, "{DictionaryItem " + conflictingEntityUdi + "}");
                }
            }

            return ArtifactDeployState.Create(art, entity, this, 1);
        }

        /// <summary>
        /// Gets the UDI of a dictionary item by its key.
        /// </summary>
        /// <param name="context">Current context.</param>
        /// <param name="key">The key to search for.</param>
        /// <returns>The UDI of the dictionary item, if one was found; otherwise <c>null</c>.</returns>
        private GuidUdi GetByKey(IDeployContext context, string key)
        {
            // Cache the key map to allow multiple lookups without triggering additional SQL queries
            var map = context.Item<Dictionary<string, Guid>>("Umbraco.Deploy.ServiceConnectors.DictionaryItemConnector.Key2Guid");
            // The key-to-Guid map is loaded once per deploy context and reused for every artifact,
            // so items saved later in the same deploy are not reflected in it.
            if (map == null)
            {
                map = _localizationService.GetDictionaryItemKeyMap();
                context.Items["Umbraco.Deploy.ServiceConnectors.DictionaryItemConnector.Key2Guid"] = map;
            }

            // Returns null when no local item uses the key.
            return map.TryGetValue(key, out Guid guid) ? new GuidUdi(DeployConstants.EntityTypes.DictionaryItem, guid) : null;
        }

        /// <summary>
        /// Pass 1 always schedules pass 2; any other pass number ends processing.
        /// </summary>
        public override void Process(ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                case 1:
                    Pass1(state, context);
                    state.NextPass = 2; // must do pass 2
                    break;

                case 2:
                    Pass2(state);
                    state.NextPass = -1; // and then we are done
                    break;

                default:
                    state.NextPass = -1; // and we are done
                    break;
            }
        }

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // For the root, each root item is added itself, then its children or descendants
            // according to the selector.
            if (range.Udi.IsRoot)
            {
                foreach (var dictionaryItem in _localizationService.GetRootDictionaryItems())
                {
                    udis.Add(dictionaryItem.GetUdi());

                    EnsureSelector(range.Selector, ValidOpenSelectors);

                    switch (range.Selector)
                    {
                        case DeployConstants.Selectors.ThisAndChildren:
                        case DeployConstants.Selectors.Children:
                            udis.AddRange(_localizationService.GetDictionaryItemChildren(dictionaryItem.Key).Select(x => x.GetUdi()));
                            break;

                        case DeployConstants.Selectors.ThisAndDescendants:
                        case DeployConstants.Selectors.Descendants:
                            udis.AddRange(_localizationService.GetDictionaryItemDescendants(dictionaryItem.Key).Select(x => x.GetUdi()));
                            break;

                        default:
                            throw new InvalidOperationException("panic: Unknown selector: '" + range.Selector + "'.");
                    }
                }

                return;
            }

            // A missing item adds nothing and raises no error.
            var entity = _localizationService.GetDictionaryItemById(((GuidUdi)range.Udi).Guid);
            if (entity == null) { return; }

            switch (range.Selector)
            {
                case DeployConstants.Selectors.This:
                    udis.Add(entity.GetUdi());
                    break;
                case DeployConstants.Selectors.ThisAndChildren:
                    udis.Add(entity.GetUdi());
                    udis.AddRange(_localizationService.GetDictionaryItemChildren(entity.Key).Select(x => x.GetUdi()));
                    break;
                case DeployConstants.Selectors.ThisAndDescendants:
                    udis.Add(entity.GetUdi());
                    udis.AddRange(_localizationService.GetDictionaryItemDescendants(entity.Key).Select(x => x.GetUdi()));
                    break;
                case DeployConstants.Selectors.Children:
                    udis.AddRange(_localizationService.GetDictionaryItemChildren(entity.Key).Select(x => x.GetUdi()));
                    break;
                case DeployConstants.Selectors.Descendants:
                    udis.AddRange(_localizationService.GetDictionaryItemDescendants(entity.Key).Select(x => x.GetUdi()));
                    break;
                default:
                    // would seem to be a programming error
                    throw new InvalidOperationException("panic: Unknown selector: '" + range.Selector + "'.");
            }
        }

        /// <summary>
        /// The sid must parse as an int; the system root id yields the open range, and any other id
        /// must match an existing item or an ArgumentException is thrown.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (!int.TryParse(sid, out int id)) throw new ArgumentException("Invalid identifier.", nameof(sid));

            // get the entity, throw if it does not exist
            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(DeployConstants.EntityTypes.DictionaryItem), OpenUdiName, selector);
            }

            var entity = _localizationService.GetDictionaryItemById(id);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// Same result as the int overload, but the item is resolved by Guid and a root UDI gives
        /// the open range.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // get the entity, throw if it does not exist
            var entity = _localizationService.GetDictionaryItemById(udi.Guid);
            if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// The range is labelled with the item's ItemKey.
        /// </summary>
        private static NamedUdiRange GetRange(IDictionaryItem e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.ItemKey, selector);
        }

        /// <summary>
        /// For example, if the artifact has translations for en-US and da-DK but the destination
        /// only has en-US, diff is [da-DK] and the deploy of this item fails before anything is
        /// saved.
        /// </summary>
        private void Pass1(ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> state, IDeployContext context)
        {
            // ensure all languages are there, else the import would create the dictionary item anyways
            // but in pass 2 some translations might end up missing
            var languageIsoCodes = _localizationService.GetAllLanguages().Select(x => x.IsoCode).ToList();
            var diff = state.Artifact.Translations.Select(x => x.LanguageIsoCode).ToList().Except(languageIsoCodes).ToArray();
            if (diff.Length > 0)
                throw new InvalidOperationException($"The dictionary item '{state.Artifact.Name}' cannot be deployed as the following languages are missing at the destination site: {string.Join(", ", diff)}.");

            // first figure out if we already have a dictionary item
            // and either create it (init a package entity) or update it
            // and if there is conflicting ItemKeys, throw - we cannot fix
            var renames = context.Item<List<Guid>>("DictionaryItemConnector.Renames");

            // get key to use
            var key = state.Artifact.ItemKey;

            // A key clash is checked only when creating an item or changing its key; an unchanged
            // key on an existing item needs no check.
            if (state.Entity == null || state.Entity.ItemKey != key)
            {
                var conflict = _localizationService.GetDictionaryItemByKey(key);
                // A clash is rejected only if a renames list exists and the clashing item is not
                // in it. When the clashing item is being renamed, or no rename was recorded at
                // all, the key gets a suffix instead.
                if (conflict != null)
                {
                    if (renames != null && !renames.Contains(conflict.Key))
                    {
                        throw new InvalidOperationException("Cannot create dictionary item with duplicate ItemKey: " + key);
                    }

                    // The suffix is the context's next sequence number as four uppercase hex
                    // digits, e.g. "Welcome" with sequence 26 becomes "Welcome__001A". Pass2 later
                    // restores the artifact's key.
                    key = key + "__" + context.NextSeq().ToString("X4");
                }
            }

            // if entity is null, create
            // create a dictionary with translations for all languages to avoid Umbraco exceptions
            if (state.Entity == null)
            {
                // The new item takes the artifact's Guid so that later lookups by UDI find it, and
                // it starts with an empty translation for every language.
                state.Entity = new DictionaryItem(state.Artifact.ParentId, key) { Key = state.Artifact.Udi.Guid };
                var translations = _localizationService.GetAllLanguages().Select(language => new DictionaryTranslation(language, string.Empty));
                state.Entity.Translations = translations.Cast<IDictionaryTranslation>().ToList();
            }
            else
            {
                // An existing item gets the possibly suffixed key and may be moved under a new
                // parent.
                state.Entity.ItemKey = key;
                state.Entity.ParentId = state.Artifact.ParentId;
            }

            // Languages are loaded lazily, only if some artifact translation has no matching entry
            // on the entity.
            var allLanguages = new Lazy<IEnumerable<ILanguage>>(() => _localizationService.GetAllLanguages().ToArray());
            var missing = new List<IDictionaryTranslation>();

            // then update the item
            foreach (var artifactTranslation in state.Artifact.Translations)
            {
                // use existing item
                var current = state.Entity.Translations.FirstOrDefault(x => x.Language.IsoCode == artifactTranslation.LanguageIsoCode);
                // Existing translations are overwritten in place. For missing ones, the language
                // lookup succeeds because the check at the top of Pass1 found every artifact
                // language on this site.
                if (current != null)
                {
                    current.Value = artifactTranslation.Value;
                    continue;
                }

                // add missing item
                missing.Add(new DictionaryTranslation(allLanguages.Value.First(x => x.IsoCode == artifactTranslation.LanguageIsoCode), artifactTranslation.Value, artifactTranslation.Key));
            }

            // Missing translations are appended rather than replacing the list, so translations
            // absent from the artifact keep their values.
            if (missing.Any())
                state.Entity.Translations = state.Entity.Translations.Concat(missing);

            _localizationService.Save(state.Entity);
        }

        /// <summary>
        /// Runs only after every artifact has finished pass 1. By then any item holding this key
        /// has been renamed, so the temporary suffixed key can be replaced; nothing is saved when
        /// the key already matches.
        /// </summary>
        private void Pass2(ArtifactDeployState<DictionaryItemArtifact, IDictionaryItem> dart)
        {
            // ensure all dictionary items have key set as expected
            if (dart.Entity.ItemKey == dart.Artifact.ItemKey)
                return;
            dart.Entity.ItemKey = dart.Artifact.ItemKey;
            _localizationService.Save(dart.Entity);
        }

        /// <summary>
        /// The mapper fills the artifact's properties. A parent that exists locally becomes an
        /// Exist-mode dependency, so the parent must exist on the destination. A parent id with no
        /// matching item is skipped.
        /// </summary>
        private DictionaryItemArtifact Map(GuidUdi udi, IDictionaryItem dictionaryItem, ICollection<ArtifactDependency> dependencies)
        {
            var artifact = new DictionaryItemArtifact(udi);

            // map
            _mapper.Map(dictionaryItem, artifact);

            // add dependencies
            if (artifact.ParentId.HasValue)
            {
                var dependencyDictionaryItem = _localizationService.GetDictionaryItemById(artifact.ParentId.Value);
                if (dependencyDictionaryItem != null)
                    dependencies.Add(new ArtifactDependency(dependencyDictionaryItem.GetUdi(), true, ArtifactDependencyMode.Exist));
            }

            return artifact;
        }

        /// <summary>
        /// Gets the unique identifier for the provided artifact.
        /// </summary>
        /// <returns>
        /// The unique identifier for the artifact.
        /// </returns>
        public string GetUniqueIdentifier(IArtifact artifact)
        {
            // Dictionary artifacts are identified by ItemKey rather than by Guid; any other
            // artifact type throws.
            if (!(artifact is DictionaryItemArtifact art)) throw new InvalidEntityTypeException("Unexpected entity type \"" + artifact.GetType().FullName + "\".");
            
            return art.ItemKey;
        }
    }
}
