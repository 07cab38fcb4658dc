// Stand-in for the host CMS: languages, dictionary items and their translations.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    public interface ILanguage : IEntity
    {
        string IsoCode { get; set; }

        string CultureName { get; set; }

        CultureInfo CultureInfo { get; }

        bool IsDefault { get; set; }

        bool IsMandatory { get; set; }

        int? FallbackLanguageId { get; set; }
    }

    /// <summary>
    /// Setters here only store their values, so nothing marks a property as changed, unlike the
    /// CMS's entities, whose setters record each changed property for dirty tracking.
    /// </summary>
    public class Language : EntityBase, ILanguage
    {
        private string _cultureName;

        public Language(string isoCode)
        {
            IsoCode = isoCode;
        }

        public string IsoCode { get; set; }

        /// <summary>
        /// Gets or sets the display name; it defaults to the culture's own name.
        /// </summary>
        public string CultureName
        {
            get => _cultureName ?? CultureInfo?.DisplayName ?? IsoCode;
            set => _cultureName = value;
        }

        public CultureInfo CultureInfo
        {
            get
            {
                try
                {
                    return string.IsNullOrEmpty(IsoCode) ? null : CultureInfo.GetCultureInfo(IsoCode);
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
            }
        }

        public bool IsDefault { get; set; }

        public bool IsMandatory { get; set; }

        public int? FallbackLanguageId { get; set; }
    }

    public interface IDictionaryTranslation : IEntity
    {
        ILanguage Language { get; set; }

        int LanguageId { get; }

        string Value { get; set; }
    }

    public class DictionaryTranslation : EntityBase, IDictionaryTranslation
    {
        private ILanguage _language;
        private int _languageId;

        public DictionaryTranslation(ILanguage language, string value)
        {
            Language = language ?? throw new ArgumentNullException(nameof(language));
            Value = value;
        }

        public DictionaryTranslation(ILanguage language, string value, Guid uniqueId)
            : this(language, value)
        {
            Key = uniqueId;
        }

        public ILanguage Language
        {
            get => _language;
            set
            {
                _language = value;
                _languageId = value?.Id ?? 0;
            }
        }

        public int LanguageId => _language?.Id ?? _languageId;

        public string Value { get; set; }
    }

    public interface IDictionaryItem : IEntity
    {
        Guid? ParentId { get; set; }

        string ItemKey { get; set; }

        IEnumerable<IDictionaryTranslation> Translations { get; set; }
    }

    public class DictionaryItem : EntityBase, IDictionaryItem
    {
        private List<IDictionaryTranslation> _translations = new List<IDictionaryTranslation>();

        public DictionaryItem(string itemKey)
            : this(null, itemKey)
        { }

        public DictionaryItem(Guid? parentId, string itemKey)
        {
            ParentId = parentId;
            ItemKey = itemKey;
        }

        public Guid? ParentId { get; set; }

        public string ItemKey { get; set; }

        public IEnumerable<IDictionaryTranslation> Translations
        {
            get => _translations;
            set => _translations = value?.ToList() ?? new List<IDictionaryTranslation>();
        }
    }
}
