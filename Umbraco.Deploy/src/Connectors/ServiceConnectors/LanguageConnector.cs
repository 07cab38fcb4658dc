using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// Provides a service connector for the <see cref="ILanguage"/> entities.
    /// </summary>
    [UdiDefinition("language", UdiType.StringUdi)]
    public class LanguageConnector : ServiceConnectorBase2<LanguageArtifact, StringUdi, ArtifactDeployState<LanguageArtifact, ILanguage>>
    {
        private readonly ILocalizationService _localizationService;
        private readonly IProvideInstalledLanguages _installedLanguages;
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        /// <summary>
        /// Initializes a new instance of the <see cref="LanguageConnector"/> class.
        /// </summary>
        public LanguageConnector(ILocalizationService localizationService, IProvideInstalledLanguages installedLanguages)
        {
            _localizationService = localizationService;
            _installedLanguages = installedLanguages;
        }

        #region GetArtifact

        /// <inheritdoc />
        public override LanguageArtifact GetArtifact(object o, IContextCache contextCache)
        {
            // A null o throws NullReferenceException from o.GetType() rather than this exception.
            if (!(o is ILanguage l))
                throw new InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");
            return GetArtifact(l.GetUdi(), l, contextCache);

        }

        /// <inheritdoc />
        public override LanguageArtifact GetArtifact(StringUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);
            var lang = contextCache.GetLanguageByIsoCode(_localizationService, udi.Id);

            return GetArtifact(udi, lang, contextCache);
        }

        private LanguageArtifact GetArtifact(StringUdi udi, ILanguage lang, IContextCache contextCache)
        {
            // Unknown iso code yields null, not an exception. A fallback id that no longer
            // resolves exports as a null fallback iso code.
            return lang == null
                ? null
                : new LanguageArtifact(udi)
                {
                    Name = lang.CultureName,
                    IsoCode = lang.IsoCode,
                    IsDefault = lang.IsDefault,
                    IsMandatory = lang.IsMandatory,
                    FallbackLanguageIsoCode = lang.FallbackLanguageId.HasValue ? contextCache.GetLanguageById(_localizationService, lang.FallbackLanguageId.Value)?.IsoCode : null
                };
        }
        #endregion

        #region Ranges

        /// <summary>
        /// Display name for the root range covering every language.
        /// </summary>
        private const string OpenUdiName = "ALL LANGUAGES";

        /// <inheritdoc />
        public override NamedUdiRange GetRange(StringUdi udi, string selector)
        {
            EnsureType(udi);
            // Root udi means all languages; only open selectors are accepted for it.
            if (udi.IsRoot)
            {
                // continue only if selector is valid
                EnsureSelector(selector, ValidOpenSelectors);

                // there is nothing "above" to select, really, something must be wrong,
                // however we cannot check against it, so we only check that the entity
                // is non-null.
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // else get the entity
            var e = _localizationService.GetLanguageByIsoCode(udi.Id);
            if (e == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(e, selector);
        }

        /// <inheritdoc />
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // "*" is the string form of the root range; it maps to the root language udi.
            if (sid == "*")
            {
                // continue only if selector is valid
                EnsureSelector(selector, ValidOpenSelectors);

                // NOTE: if a connector supports Udi.Create at root then this is valid,
                // however if a connector does NOT support it, then this udi would be wrong.
                // in which case the connector should override GetRange(entityType, sid...)
                // and deal either with "*" alone, or "*" + selector.

                return new NamedUdiRange(Udi.Create("language"), OpenUdiName, selector);
            }

            var e = _localizationService.GetLanguageByIsoCode(sid);
            if (e == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(e, selector);
        }

        private static NamedUdiRange GetRange(ILanguage e, string selector)
        {
            // Range is named by the language's culture name.
            return new NamedUdiRange(e.GetUdi(), e.CultureName, selector);
        }

        #endregion

        #region Explode

        /// <inheritdoc />
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);
            if (range.Udi.IsRoot)
            {
                // root = way above selectors, everything is valid

                EnsureSelector(range, ValidOpenSelectors);

                // Root expands to every language currently on this environment.
                udis.AddRange(_localizationService.GetAllLanguages().Select(e => e.GetUdi()));
            }
            else
            {
                // get the entity, and... ignore the selector, there's only one thing to return
                var e = _localizationService.GetLanguageByIsoCode(((StringUdi)range.Udi).Id);
                // A missing language contributes nothing rather than failing the explode.
                if (e == null) return;

                // A single language only accepts the "this" selector.
                EnsureSelector(range.Selector, "this");

                udis.Add(e.GetUdi());
            }
        }

        #endregion

        #region ProcessInit

        /// <inheritdoc />
        public override ArtifactDeployState<LanguageArtifact, ILanguage> ProcessInit(LanguageArtifact art, IDeployContext context)
        {

            EnsureType(art.Udi);
            // Existing target language is matched by iso code, not udi; null means Pass0 will
            // create it.
            var lang = new DeployContextCache(context).GetLanguageByIsoCode(_localizationService, art.IsoCode);
            return ArtifactDeployState.Create(art, lang, this, 0);
        }
        #endregion

        #region Process

        /// <inheritdoc />
        public override void Process(ArtifactDeployState<LanguageArtifact, ILanguage> state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                case 0:
                    Pass0(state, context);
                    // Fallback is set in pass 1 so every language in the deploy exists before
                    // being referenced as a fallback.
                    state.NextPass = 1;
                    break;

                case 1:
                    var contextCache = new DeployContextCache(context);
                    Pass1(state, contextCache);
                    state.NextPass = -1;
                    break;
                default:
                    state.NextPass = -1;
                    break; // nothing to do in 2nd pass, really
            }
        }

        private void Pass0(ArtifactDeployState<LanguageArtifact, ILanguage> state, IDeployContext context)
        {
            // The culture must be installed on the target machine, or the language cannot be
            // created there.
            if (!LanguageFound(state.Artifact.IsoCode))
            {
                // lang should be installed on the target before we can update the name,
                // may need to send a specific error message to tell the user that the
                // language should be installed on targeted servers.
                throw new LanguageNotFoundException($"Culture '{state.Artifact.IsoCode} - {state.Artifact.Name}' is missing on targeted machine. The language needs to be installed on the targeted machine, in order to be usable by Umbraco", state.Artifact.IsoCode);
            }

            if (state.Entity == null)
            {
                state.Entity = new Language(state.Artifact.IsoCode);
            }

            state.Entity.CultureName = state.Artifact.Name;

            // Only the true direction is copied directly; going from default to non-default is
            // applied only if another language has already become the default, so the target is
            // never left without one.
            if (state.Entity.IsDefault != state.Artifact.IsDefault)
            {
                if (state.Entity.IsDefault)
                {
                    //is going from default to not default
                    if (AnotherDefaultLanguageHasBeenSet(state.Entity.Id))
                    {
                        // means that another default language has been set
                        // so set it to non-default
                        state.Entity.IsDefault = false;

                    }
                }
                else
                {
                    //is setting this language to the default
                    state.Entity.IsDefault = true;
                }
            }

            // Mandatory flag is copied as is, unlike the default flag.
            state.Entity.IsMandatory = state.Artifact.IsMandatory;

            // reset fallback lang in case fallback is defined in pass 2
            state.Entity.FallbackLanguageId = null;

            // Note: Passing -1 here as the userId because the user id is used to log a document language
            // change on each save made, by default the user id used will be 0 which is the admin user
            // but that doesn't exist in cases where people haven't used the Umbraco admin to setup their installation.
            _localizationService.Save(state.Entity, -1);
        }

        private void Pass1(ArtifactDeployState<LanguageArtifact, ILanguage> state, IContextCache contextCache)
        {
            // No fallback in the artifact means the null saved in pass 0 stands, with no second
            // save.
            if (!string.IsNullOrEmpty(state.Artifact.FallbackLanguageIsoCode))
            {
                // only update the fallback value
                state.Entity.FallbackLanguageId = (contextCache.GetLanguageByIsoCode(_localizationService, state.Artifact.FallbackLanguageIsoCode))?.Id;

                // Note: Passing -1 here as the userId because the user id is used to log a document language
                // change on each save made, by default the user id used will be 0 which is the admin user
                // but that doesn't exist in cases where people haven't used the Umbraco admin to setup their installation.
                _localizationService.Save(state.Entity, -1);
            }
        }

        /// <summary>
        /// Check if another default language has been set after the current language is set to non-default
        /// </summary>
        /// <returns></returns>
        private bool AnotherDefaultLanguageHasBeenSet(int currentLanguageId) =>
            _localizationService.GetDefaultLanguageId() != currentLanguageId;

        /// <summary>
        /// Check if the artifact iso code is present in the installed languages collection on the machine
        /// </summary>
        /// <returns></returns>
        private bool LanguageFound(string artifactIsoCode)
        {
            if (_installedLanguages.GetByIsoCode(artifactIsoCode) == null)
            {
                return false;
            }
            return true;
        }

        #endregion
    }
}
