// Stand-in for the host CMS: the localization service: languages in umbracoLanguage, dictionary items in
// cmsDictionary with their translations in cmsLanguageText.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="ILocalizationService"/>. A dictionary item's translations are the cmsLanguageText
    /// rows whose UniqueId is the item's key.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly IScopeProvider _scopeProvider;

        public LocalizationService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public static event TypedEventHandler<ILocalizationService, SaveEventArgs<IDictionaryItem>> SavedDictionaryItem;

        public static event TypedEventHandler<ILocalizationService, DeleteEventArgs<IDictionaryItem>> DeletedDictionaryItem;

        public static event TypedEventHandler<ILocalizationService, SaveEventArgs<ILanguage>> SavedLanguage;

        public static event TypedEventHandler<ILocalizationService, DeleteEventArgs<ILanguage>> DeletedLanguage;

        #region Dictionary items

        public IDictionaryItem GetDictionaryItemById(int id)
            => GetItems("WHERE pk = @0", id).FirstOrDefault();

        public IDictionaryItem GetDictionaryItemById(Guid id)
            => GetItems("WHERE id = @0", id).FirstOrDefault();

        public IDictionaryItem GetDictionaryItemByKey(string key)
            => GetItems("WHERE [key] = @0", key).FirstOrDefault();

        public IEnumerable<IDictionaryItem> GetDictionaryItemChildren(Guid parentId)
            => GetItems("WHERE parent = @0", parentId);

        /// <summary>
        /// Gets the descendants of an item, or every item when no item is given.
        /// </summary>
        public IEnumerable<IDictionaryItem> GetDictionaryItemDescendants(Guid? parentId)
        {
            var all = GetItems(string.Empty);
            if (parentId == null) return all;
            var result = new List<IDictionaryItem>();
            var parents = new HashSet<Guid> { parentId.Value };
            List<IDictionaryItem> level;
            do
            {
                level = all.Where(x => x.ParentId.HasValue && parents.Contains(x.ParentId.Value) && !result.Contains(x)).ToList();
                result.AddRange(level);
                foreach (var item in level) parents.Add(item.Key);
            }
            while (level.Count > 0);
            return result;
        }

        public IEnumerable<IDictionaryItem> GetRootDictionaryItems()
            => GetItems("WHERE parent IS NULL");

        /// <summary>
        /// Gets the keys of the items by their item key.
        /// </summary>
        public Dictionary<string, Guid> GetDictionaryItemKeyMap()
            => Read(db => db.Fetch<DictionaryDto>("SELECT * FROM cmsDictionary")
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First().UniqueId, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Saves a dictionary item and its translations (in the languages that exist); raises <see cref="SavedDictionaryItem"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">Another item has the item key.</exception>
        public void Save(IDictionaryItem dictionaryItem, int userId = -1)
        {
            if (dictionaryItem == null) throw new ArgumentNullException(nameof(dictionaryItem));
            if (string.IsNullOrWhiteSpace(dictionaryItem.ItemKey)) throw new ArgumentException("Cannot save a dictionary item without a key.", nameof(dictionaryItem));

            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                if (dictionaryItem.Key == Guid.Empty) dictionaryItem.Key = Guid.NewGuid();
                var dto = (dictionaryItem.HasIdentity ? db.SingleOrDefault<DictionaryDto>("SELECT * FROM cmsDictionary WHERE pk = @0", dictionaryItem.Id) : null)
                    ?? db.SingleOrDefault<DictionaryDto>("SELECT * FROM cmsDictionary WHERE id = @0", dictionaryItem.Key);
                if (db.Fetch<DictionaryDto>("SELECT * FROM cmsDictionary WHERE [key] = @0", dictionaryItem.ItemKey).Any(x => x.PrimaryKey != (dto?.PrimaryKey ?? 0)))
                    throw new InvalidOperationException($"A dictionary item with key \"{dictionaryItem.ItemKey}\" already exists.");

                if (dto == null)
                {
                    dto = new DictionaryDto { UniqueId = dictionaryItem.Key, Parent = dictionaryItem.ParentId, Key = dictionaryItem.ItemKey };
                    db.Insert(dto);
                }
                else
                {
                    if (dto.UniqueId != dictionaryItem.Key)
                    {
                        db.Execute("UPDATE cmsDictionary SET parent = @0 WHERE parent = @1", dictionaryItem.Key, dto.UniqueId);
                        db.Execute("DELETE FROM cmsLanguageText WHERE UniqueId = @0", dto.UniqueId);
                    }
                    dto.UniqueId = dictionaryItem.Key;
                    dto.Parent = dictionaryItem.ParentId;
                    dto.Key = dictionaryItem.ItemKey;
                    db.Update(dto);
                }
                dictionaryItem.Id = dto.PrimaryKey;
                dictionaryItem.UpdateDate = DateTime.Now;

                var languages = db.Fetch<LanguageDto>("SELECT * FROM umbracoLanguage");
                db.Execute("DELETE FROM cmsLanguageText WHERE UniqueId = @0", dictionaryItem.Key);
                foreach (var translation in dictionaryItem.Translations)
                {
                    var language = languages.FirstOrDefault(x => x.Id == translation.LanguageId)
                        ?? languages.FirstOrDefault(x => string.Equals(x.IsoCode, translation.Language?.IsoCode, StringComparison.OrdinalIgnoreCase));
                    if (language == null) continue;
                    var text = new LanguageTextDto { LanguageId = language.Id, UniqueId = dictionaryItem.Key, Value = translation.Value ?? string.Empty };
                    db.Insert(text);
                    translation.Id = text.PrimaryKey;
                    translation.Key = dictionaryItem.Key;
                }

                // Only SavedDictionaryItem is raised here, and userId is ignored. Umbraco first
                // raises a cancellable SavingDictionaryItem event and writes an audit entry for
                // the save; neither happens in this stub.
                NodeStore.Raise(scope, SavedDictionaryItem, this, new SaveEventArgs<IDictionaryItem>(dictionaryItem, false), nameof(SavedDictionaryItem));
                scope.Complete();
            }
        }

        #endregion

        #region Languages

        public IEnumerable<ILanguage> GetAllLanguages()
            => Read(db => db.Fetch<LanguageDto>("SELECT * FROM umbracoLanguage ORDER BY id").Select(ToLanguage).ToList());

        public ILanguage GetLanguageById(int id)
            => Read(db => ToLanguage(db.SingleOrDefault<LanguageDto>("SELECT * FROM umbracoLanguage WHERE id = @0", id)));

        public ILanguage GetLanguageByIsoCode(string isoCode)
            => Read(db => ToLanguage(db.Fetch<LanguageDto>("SELECT * FROM umbracoLanguage WHERE languageISOCode = @0 COLLATE NOCASE", isoCode).FirstOrDefault()));

        public int? GetDefaultLanguageId()
            => Read(db => db.Fetch<LanguageDto>("SELECT * FROM umbracoLanguage WHERE isDefaultVariantLang = 1 ORDER BY id").FirstOrDefault()?.Id);

        /// <summary>
        /// Saves a language; there is always one default language: a language saved as the default takes it
        /// from the others, the default language cannot be saved as not default, and the first language is the
        /// default. Raises <see cref="SavedLanguage"/>.
        /// </summary>
        public void Save(ILanguage language, int userId = -1)
        {
            if (language == null) throw new ArgumentNullException(nameof(language));
            if (string.IsNullOrWhiteSpace(language.IsoCode)) throw new ArgumentException("Cannot save a language without an iso code.", nameof(language));

            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var languages = db.Fetch<LanguageDto>("SELECT * FROM umbracoLanguage");
                var dto = language.HasIdentity ? languages.FirstOrDefault(x => x.Id == language.Id) : null;
                if (languages.Any(x => x != dto && string.Equals(x.IsoCode, language.IsoCode, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A language with iso code \"{language.IsoCode}\" already exists.");
                if (dto != null && dto.IsDefault && !language.IsDefault)
                    throw new InvalidOperationException($"Cannot save language \"{language.IsoCode}\" as not default: set another language as the default first.");
                if (!languages.Any(x => x != dto && x.IsDefault))
                    language.IsDefault = true;
                // Only a language that falls back to itself or to an id with no row is refused.
                // Umbraco also refuses a fallback chain that loops back through other languages.
                if (language.FallbackLanguageId.HasValue && (language.FallbackLanguageId == language.Id || languages.All(x => x.Id != language.FallbackLanguageId)))
                    throw new InvalidOperationException($"Language \"{language.IsoCode}\" cannot fall back to language {language.FallbackLanguageId}.");

                dto = dto ?? new LanguageDto();
                dto.IsoCode = language.IsoCode;
                dto.CultureName = language.CultureName;
                dto.IsDefault = language.IsDefault;
                dto.IsMandatory = language.IsMandatory;
                dto.FallbackLanguageId = language.FallbackLanguageId;
                if (dto.Id == 0)
                    db.Insert(dto);
                else
                    db.Update(dto);
                language.Id = dto.Id;
                language.UpdateDate = DateTime.Now;
                if (dto.IsDefault)
                    db.Execute("UPDATE umbracoLanguage SET isDefaultVariantLang = 0 WHERE id <> @0", dto.Id);

                // Only SavedLanguage is raised, and userId goes unused. Umbraco first raises a
                // cancellable SavingLanguage event and audits the save.
                NodeStore.Raise(scope, SavedLanguage, this, new SaveEventArgs<ILanguage>(language, false), nameof(SavedLanguage));
                scope.Complete();
            }
        }

        #endregion

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }

        private static ILanguage ToLanguage(LanguageDto dto)
            => dto == null ? null : new Language(dto.IsoCode)
            {
                Id = dto.Id,
                CultureName = dto.CultureName,
                IsDefault = dto.IsDefault,
                IsMandatory = dto.IsMandatory,
                FallbackLanguageId = dto.FallbackLanguageId
            };

        /// <summary>
        /// Gets the dictionary items of a where clause (on cmsDictionary), with their translations.
        /// </summary>
        private List<IDictionaryItem> GetItems(string where, params object[] args)
            => Read(db =>
            {
                var languages = db.Fetch<LanguageDto>("SELECT * FROM umbracoLanguage").ToDictionary(x => x.Id, ToLanguage);
                var texts = db.Fetch<LanguageTextDto>("SELECT * FROM cmsLanguageText ORDER BY pk").ToLookup(x => x.UniqueId);
                return db.Fetch<DictionaryDto>("SELECT * FROM cmsDictionary " + where + " ORDER BY pk", args)
                    .Select(dto => (IDictionaryItem) new DictionaryItem(dto.Parent, dto.Key)
                    {
                        Id = dto.PrimaryKey,
                        Key = dto.UniqueId,
                        Translations = texts[dto.UniqueId]
                            .Where(x => languages.ContainsKey(x.LanguageId))
                            .Select(x => (IDictionaryTranslation) new DictionaryTranslation(languages[x.LanguageId], x.Value, dto.UniqueId) { Id = x.PrimaryKey })
                            .ToList()
                    })
                    .ToList();
            });
    }
}
