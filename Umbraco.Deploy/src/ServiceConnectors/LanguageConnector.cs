/*
 * Connects Umbraco languages to the deploy pipeline, identifying each language by a string UDI
 * whose id is its ISO code. Packaging builds an artifact holding the culture name and ISO code.
 * Syncing and planning treat the root UDI, or the sid "*", as all languages and accept only the
 * open selectors there. Processing looks up the existing language by ISO code and, in a single
 * pass, creates or updates it and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides a service connector for <see cref="ILanguage"/> entities.
    /// </summary>
    [UdiDefinition("language", UdiType.StringUdi)]
    public class LanguageConnector : ServiceConnectorBase<LanguageArtifact, StringUdi, ArtifactDeployState<LanguageArtifact, ILanguage>>
    {
        private readonly ILocalizationService _localizationService;

        /// <summary>
        /// Display name for the open range that covers every language.
        /// </summary>
        private const string OpenUdiName = "ALL LANGUAGES";
        /// <summary>
        /// The only selectors allowed for the root range; a single language accepts "this" in
        /// Explode.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        public LanguageConnector(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        #region Packaging

        public override LanguageArtifact GetArtifact(object o)
        {
            var lang = o as ILanguage;
            if (lang == null) throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            var udi = lang.GetUdi();
            return GetArtifact(udi, lang);
        }

        public override LanguageArtifact GetArtifact(StringUdi udi)
        {
            EnsureType(udi);
            // The UDI id is the ISO code, so the lookup is by ISO code.
            var lang = _localizationService.GetLanguageByIsoCode(udi.Id);
            return GetArtifact(udi, lang);
        }

        private LanguageArtifact GetArtifact(StringUdi udi, ILanguage lang)
        {
            // A missing language gives a null artifact instead of an exception.
            return lang == null ? null : new LanguageArtifact(udi, null)
            {
                Name = lang.CultureName,
                IsoCode = lang.IsoCode
            };
        }

        #endregion

        #region Syncing

        public override NamedUdiRange GetRange(StringUdi udi, string selector)
        {
            EnsureType(udi);
            // The root UDI stands for every language and skips the lookup.
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var lang = _localizationService.GetLanguageByIsoCode(udi.Id);
            if (lang == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(lang, selector);
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // "*" plays the same part as the root UDI in the other overload.
            if (sid == "*")
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("language"), OpenUdiName, selector);
            }

            var lang = _localizationService.GetLanguageByIsoCode(sid);
            if (lang == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(lang, selector);
        }

        private static NamedUdiRange GetRange(ILanguage e, string selector)
        {
            // The culture name becomes the range's display name.
            return new NamedUdiRange(e.GetUdi(), e.CultureName, selector);
        }

        #endregion

        #region Planning

        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);
                // The root range expands to one UDI per existing language.
                udis.AddRange(_localizationService.GetAllLanguages().Select(e => e.GetUdi()));
                return;
            }

            var id = (StringUdi)range.Udi;
            var lang = _localizationService.GetLanguageByIsoCode(id.Id);
            // An unknown ISO code adds nothing and returns silently, unlike GetRange, which
            // throws. The selector check below is then never reached.
            if (lang == null) return;

            EnsureSelector(range.Selector, new[] { "this" });
            udis.Add(lang.GetUdi());
        }

        #endregion

        #region Processing

        public override ArtifactDeployState<LanguageArtifact, ILanguage> ProcessInit(LanguageArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var lang = _localizationService.GetLanguageByIsoCode(art.IsoCode);
            // The 0 matches the only pass that Process accepts.
            return ArtifactDeployState.Create(art, lang, this, 0);
        }

        public override void Process(ArtifactDeployState<LanguageArtifact, ILanguage> state, IDeployContext context, int pass)
        {
            // pass0 only - either create or update
            if (pass != 0) throw new ArgumentOutOfRangeException(nameof(pass));

            // Setting -1 means no further pass is scheduled for this artifact.
            state.NextPass = -1;

            // With no language found by ISO code in ProcessInit, a new one is created with the
            // artifact's ISO code.
            var lang = state.Entity ?? new Language(state.Artifact.IsoCode);

            // Only the culture name is copied; an existing language keeps its ISO code, which
            // already matched the artifact.
            lang.CultureName = state.Artifact.Name;

            _localizationService.Save(lang);
        }

        #endregion
    }
}
