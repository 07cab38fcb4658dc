/*
 * Moves Umbraco macros between environments: it turns a stored macro into a MacroArtifact with
 * file dependencies, and applies an incoming artifact back through the macro service. Reading goes
 * from GetArtifact to Map, which copies the settings, sorts the properties by key and records the
 * XSLT, user control, partial view macro or macro script the macro uses. Writing starts with
 * ProcessInit, which checks for alias collisions and adds macros whose alias will change to a list
 * kept in the deploy context. Process pass 0 then creates or updates the macro and its properties,
 * and pass 1 restores an alias that pass 0 had to suffix. Explode and GetRange turn ids, udis and
 * selectors into ranges over one macro or over all macros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.IO;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides deployment capabilities for Umbraco macros.
    /// </summary>
    [UdiDefinition("macro", UdiType.GuidUdi)]
    public class MacroConnector : ServiceConnectorBase<MacroArtifact, GuidUdi, ArtifactDeployState<MacroArtifact, IMacro>>, IUniqueIdentifyingServiceConnector
    {
        /// <summary>
        /// Used to look up, list and save macros, and to check alias collisions.
        /// </summary>
        private readonly IMacroService _macroService;
        /// <summary>
        /// Used only while mapping, to find the files a macro depends on so they can be recorded as
        /// dependencies.
        /// </summary>
        private readonly IFileService _fileService;
        /// <summary>
        /// Display name given to the open range that covers every macro, whether it is built from
        /// the root udi or from the id -1.
        /// </summary>
        private const string OpenUdiName = "ALL MACROS";
        /// <summary>
        /// The only selectors accepted on the open root range; a single macro range accepts only
        /// "this".
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        #region Constructor

        /// <summary>
        /// Both services are required, and a null for either throws ArgumentNullException at
        /// construction.
        /// </summary>
        public MacroConnector(IMacroService macroService, IFileService fileService)
        {
            if (macroService == null) throw new ArgumentNullException("macroService");
            _macroService = macroService;
            if (fileService == null) throw new ArgumentNullException("fileService");
            _fileService = fileService;
        }

        #endregion

        #region

        /// <inheritdoc/>
        public override MacroArtifact GetArtifact(object o)
        {
            var entity = o as IMacro;
            // Any object that is not an IMacro is rejected with a message that names its runtime
            // type.
            if (entity == null) throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(entity.GetUdi(), entity);
        }

        /// <inheritdoc/>
        public override MacroArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            // When no macro has this Guid the entity is null, and GetArtifact(udi, macro) then
            // returns a null artifact instead of throwing.
            var entity = _macroService.GetById(udi.Guid);
            return GetArtifact(udi, entity);
        }

        private MacroArtifact GetArtifact(GuidUdi udi, IMacro macro)
        {
            var dependencies = new ArtifactDependencyCollection();
            // Dependencies are gathered by Map into a fresh collection and attached only when an
            // artifact exists, so a missing macro yields null with no dependency list.
            var artifact = macro == null ? null : Map(udi, macro, dependencies);
            if (artifact != null) artifact.Dependencies = dependencies;
            return artifact;
        }

        /// <inheritdoc/>
        public override ArtifactDeployState<MacroArtifact, IMacro> ProcessInit(MacroArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            // A null entity here means the macro is new on this side, and pass 0 will create it.
            var entity = _macroService.GetById(art.Udi.Guid);

            // if content exists and is at alias, or if content does not exist and target alias is free, proceed
            // otherwise it means that something else has the target alias and we need to fail
            if (entity != null && entity.Alias != art.Alias)
            {
                // grab our list of macros to be renamed
                var renameMacro = context.Item<List<Guid>>("MacroConnector.Renames");
                // The list is created lazily by the first macro being renamed and stored under
                // this key in context.Items, so ProcessInit for later artifacts adds to the same
                // list and Pass0 reads it back.
                if (renameMacro == null)
                    context.Items["MacroConnector.Renames"] = renameMacro = new List<Guid>();

                // add to our list of macros to be renamed
                renameMacro.Add(entity.Key);
            }

            // Only a macro that does not yet exist is checked here; an existing one that needs a
            // new alias is resolved in pass 0 instead.
            if (entity == null)
            {
                var macroWithAlias = _macroService.GetByAlias(art.Alias);
                // A macro that holds the alias under a different udi makes a collision. For
                // example, if the incoming artifact is new with alias "nav" and an unrelated local
                // macro is already "nav", the deploy fails here before any pass runs.
                if (macroWithAlias != null && macroWithAlias.GetUdi() != art.Udi)
                {
                    throw new ArtifactCollisionException(art, art.Alias, "{Macro " + macroWithAlias.GetUdi() + "}");
                }
            }

            // The state carries both the artifact and the possibly-null local entity into Process.
            return ArtifactDeployState.Create<MacroArtifact, IMacro>(art, entity, this);
        }

        /// <inheritdoc/>
        public override void Process(ArtifactDeployState<MacroArtifact, IMacro> state, IDeployContext context, int pass)
        {
            // Pass 0 does all the creation and updating, and pass 1 only corrects the alias. Any
            // other pass number sets NextPass to -1 with no work done, and so do the end of pass 1
            // and the default case.
            switch (pass)
            {
                case 0:
                    Pass0(state, context);
                    state.NextPass = 1;
                    break;

                case 1:
                    Pass1(state);
                    state.NextPass = -1;
                    break;

                default:
                    state.NextPass = -1;
                    break;
            }
        }

        /// <inheritdoc/>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            // The root udi stands for every macro, so it expands to the udi of each macro the
            // service returns.
            EnsureType(range.Udi);
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);
                udis.AddRange(_macroService.GetAll().Select(e => e.GetUdi()));
                return;
            }

            // A non-root udi is cast to GuidUdi because macros are identified by Guid.
            var guidUdi = (GuidUdi)range.Udi;
            var entity = _macroService.GetById(guidUdi.Guid);
            // A Guid with no matching macro adds nothing and throws nothing.
            if (entity == null)
                return;

            // A single macro has no descendants, so only the "this" selector is allowed for it.
            EnsureSelector(range.Selector, "this");

            udis.Add(entity.GetUdi());
        }

        /// <inheritdoc/>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The identifier comes in as text and must parse as an int, or ArgumentException is
            // thrown for "sid".
            int id;
            if (int.TryParse(sid, out id) == false)
            {
                throw new ArgumentException("Invalid identifier.", "sid");
            }

            // The id -1 stands for the root and gives the open range named "ALL MACROS" over the
            // macro entity type. For example, sid "-1" with selector "descendants" passes, but
            // "-1" with "this" does not pass EnsureSelector.
            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.Macro), OpenUdiName, selector);
            }

            // Any other id is looked up directly, and an unknown id throws instead of returning an
            // empty range.
            var entity = _macroService.GetById(id);
            if (entity == null)
            {
                throw new ArgumentException("Could not find an entity with the specified identifier.", "sid");
            }
            return GetRange(entity, selector);
        }

        /// <inheritdoc/>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);
            // The root udi needs no lookup and gets the same open range as the id -1.
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _macroService.GetById(udi.Guid);
            if (entity == null)
            {
                throw new ArgumentException("Could not find an entity with the specified identifier.", "udi");
            }
            return GetRange(entity, selector);
        }

        private static NamedUdiRange GetRange(IMacro e, string selector)
        {
            // A named range for one macro is labeled with the macro's Name, not its alias.
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion

        #region Deploy

        /// <summary>
        /// Deploys the macro and its properties (make it identical).
        /// </summary>
        private void Pass0(ArtifactDeployState<MacroArtifact, IMacro> state, IDeployContext context)
        {
            // grab our list of renames for pass 0
            var renames = context.Item<List<Guid>>("MacroConnector.Renames");

            // Note: when the target alias is held by a macro that is itself being renamed, a temporary
            // alias is used here and the real alias is restored in pass 1.

            var macroAlias = state.Artifact.Alias;

            // handle renames before creating/updating
            if (state.Entity == null || state.Entity.Alias != state.Artifact.Alias)
            {
                // Whoever holds the target alias now decides the path: nobody means the real alias
                // can be used at once. A macro that ProcessInit listed as being renamed means a
                // temporary alias is used. Anyone else means the deploy throws.
                var macroWithAlias = _macroService.GetByAlias(macroAlias);
                if (macroWithAlias != null)
                {
                    if (renames == null || renames.Contains(macroWithAlias.Key) == false)
                    {
                        throw new InvalidOperationException("Cannot create macro with duplicate Alias: " + macroAlias);
                    }
                    // The suffix is the next context sequence number as four upper-case hex
                    // digits. For example, sequence 10 turns "nav" into "nav__000A" until pass 1
                    // sets it back to "nav".
                    macroAlias = macroAlias + "__" + context.NextSeq().ToString("X4");
                }
            }

            // create or update macro
            if (state.Entity == null)
            {
                // A new macro gets the artifact's Key, so later lookups by the artifact's Guid
                // find it.
                state.Entity = new Macro(macroAlias, state.Artifact.Name, state.Artifact.ControlType, state.Artifact.ControlAssembly,
                    state.Artifact.XsltPath, state.Artifact.ScriptPath, state.Artifact.CacheByPage, state.Artifact.CacheByMember, state.Artifact.DontRender, state.Artifact.UseInEditor, state.Artifact.CacheDuration);
                state.Entity.Key = state.Artifact.Key;
            }
            else
            {
                // An existing macro is overwritten field by field, so every setting ends up the
                // same as the artifact's.
                state.Entity.Alias = macroAlias;
                state.Entity.Name = state.Artifact.Name;
                state.Entity.ControlType = state.Artifact.ControlType;
                state.Entity.ControlAssembly = state.Artifact.ControlAssembly;
                state.Entity.XsltPath = state.Artifact.XsltPath;
                state.Entity.ScriptPath = state.Artifact.ScriptPath;
                state.Entity.CacheByPage = state.Artifact.CacheByPage;
                state.Entity.CacheByMember = state.Artifact.CacheByMember;
                state.Entity.DontRender = state.Artifact.DontRender;
                state.Entity.UseInEditor = state.Artifact.UseInEditor;
                state.Entity.CacheDuration = state.Artifact.CacheDuration;
            }

            // remove extra properties
            var artifactProperties = state.Artifact.Properties;
            var entityProperties = state.Entity.Properties;
            // Properties are matched by Key, not alias, so a renamed property stays the same
            // property. ToList takes a copy first, because removing from the collection while
            // enumerating it would break the enumeration.
            foreach (var entityProperty in entityProperties.Where(x => artifactProperties.Any(y => y.Key == x.Key) == false).ToList())
            {
                state.Entity.Properties.Remove(entityProperty);
            }

            // Maps each temporary alias to the real alias it stands for, so the real aliases can
            // be put back once every property has been placed.
            var changedAliases = new Dictionary<string, string>();

            foreach (var artifactProperty in artifactProperties)
            {
                // The lookup runs against a collection from which the extra properties have
                // already been removed.
                var entityProperty = entityProperties.FirstOrDefault(x => x.Key == artifactProperty.Key);
                var alias = artifactProperty.Alias;

                // An existing property keeps its alias when that alias is unchanged. It gets a
                // temporary alias when it changes, so it cannot clash with another property that
                // still holds the target alias.
                if (entityProperty != null)
                {
                    if (entityProperty.Alias != artifactProperty.Alias)
                    {
                        // For example, a property going from "size" to "width" is first renamed to
                        // "width__000B", and "width__000B" maps to "width" in changedAliases.
                        var newAlias = alias + "__" + context.NextSeq().ToString("X4");
                        changedAliases[newAlias] = alias;
                        alias = newAlias;
                    }

                    // update property
                    entityProperties.UpdateProperty(entityProperty.Alias, artifactProperty.Name, artifactProperty.SortOrder, artifactProperty.EditorAlias, alias);
                }
                else
                {
                    // Every new property also starts under a temporary alias, even when no clash
                    // exists, because a local property that is still being renamed could hold its
                    // real alias.
                    var newAlias = alias + "__" + context.NextSeq().ToString("X4");
                    changedAliases[newAlias] = alias;
                    alias = newAlias;

                    // add property
                    entityProperty = new MacroProperty(alias, artifactProperty.Name, artifactProperty.SortOrder, artifactProperty.EditorAlias);
                    // The artifact's Key is copied so that the next deploy matches this property
                    // by Key instead of adding it again.
                    entityProperty.Key = artifactProperty.Key;
                    state.Entity.Properties.Add(entityProperty);
                }
            }

            // In some cases, new properties might have the same alias as existing
            // ones that are not on the screen - so there's really no other way than
            // cleaning everything up first before the save. The risk is that some of
            // the changes might not be validated by the service - whatever.

            // Here, we're reverting local aliases to their true value,
            // because the service is *going* to assume they are the new
            // aliases and update...
            foreach (var change in changedAliases)
            {
                // Only the alias changes here; the null arguments leave the name, sort order and
                // editor as they were set above. Every property is back on its real alias before
                // the single save below.
                state.Entity.Properties.UpdateProperty(change.Key, null, null, null, change.Value);
            }

            // The save covers both the macro and all of its property changes, and the macro may
            // still carry a temporary alias at this point.
            _macroService.Save(state.Entity);
        }

        /// <summary>
        /// Restores the real alias of the macro after it was given a temporary alias in pass 0.
        /// </summary>
        private void Pass1(ArtifactDeployState<MacroArtifact, IMacro> state)
        {
            // if there's no alias change then we don't need to do anything
            if (state.Entity.Alias == state.Artifact.Alias)
                return;

            // if there's an alias difference, then we must sync it back to the 'real' alias and
            // save so that the 'original' alias name is used
            state.Entity.Alias = state.Artifact.Alias;
            // A second save happens only when pass 0 used a temporary macro alias. By this time
            // the macro that held the alias has had its own pass 0 rename.
            _macroService.Save(state.Entity);
        }

        #endregion

        #region Map

        /// <summary>
        /// Builds the artifact from the stored macro and adds the files it uses to the dependencies
        /// collection that the caller passes in.
        /// </summary>
        private MacroArtifact Map(GuidUdi udi, IMacro macro, ICollection<ArtifactDependency> dependencies)
        {
            // Every setting is copied, including the alias and name, which ProcessInit and Pass0
            // later use for collision checks.
            var artifact = new MacroArtifact(udi)
            {
                CacheByMember = macro.CacheByMember,
                CacheByPage = macro.CacheByPage,
                CacheDuration = macro.CacheDuration,
                ControlAssembly = macro.ControlAssembly,
                ControlType = macro.ControlType,
                DontRender = macro.DontRender,
                ScriptPath = macro.ScriptPath,
                UseInEditor = macro.UseInEditor,
                XsltPath = macro.XsltPath,
                Alias = macro.Alias,
                Name = macro.Name
            };

            // order properties by guid
            artifact.Properties = macro.Properties
                .Select(x => new MacroArtifact.MacroProperty
                {
                    Key = x.Key,
                    Alias = x.Alias,
                    EditorAlias = x.EditorAlias,
                    Name = x.Name,
                    SortOrder = x.SortOrder
                })
                .OrderBy(x => x.Key);

            // map dependencies
            if (string.IsNullOrWhiteSpace(artifact.XsltPath) == false)
            {
                // An XSLT path that names no existing file adds no dependency and does not make
                // the mapping fail.
                var view = _fileService.GetXsltFile(artifact.XsltPath);
                if (view != null) dependencies.Add(new ArtifactDependency(view.GetUdi(), true, ArtifactDependencyMode.Exist));
            }

            if (string.IsNullOrWhiteSpace(artifact.ControlType) == false)
            {
                // The user controls directory, with a trailing slash ensured, is removed from the
                // control type to get the name that GetUserControl expects. For example, a control
                // type made of that directory followed by "nav.ascx" becomes "nav.ascx".
                var view = artifact.ControlType.Replace(SystemDirectories.UserControls.EnsureEndsWith('/'), string.Empty);
                var partialView = _fileService.GetUserControl(view);
                if (partialView != null) dependencies.Add(new ArtifactDependency(partialView.GetUdi(), true, ArtifactDependencyMode.Exist));
            }

            if (string.IsNullOrWhiteSpace(artifact.ScriptPath) == false)
            {
                // A script path that contains the macro partials directory is treated as a partial
                // view macro, and any other path as a macro script.
                if (artifact.ScriptPath.Contains(SystemDirectories.MacroPartials))
                {
                    var view = artifact.ScriptPath.Replace(SystemDirectories.MacroPartials, string.Empty);
                    var partialView = _fileService.GetPartialViewMacro(view);
                    // The dependency udi is built from the file's path with leading slashes
                    // trimmed, and the closed udi refers to that one file.
                    if (partialView != null) dependencies.Add(new ArtifactDependency(new StringUdi(Constants.UdiEntityType.PartialViewMacro, partialView.Path.TrimStart(new char[] { '/' })).EnsureClosed(), true, ArtifactDependencyMode.Exist));
                }
                else
                {
                    // The macro scripts directory and any leading "/" are removed, leaving the
                    // file name that GetMacroScript is given.
                    var scriptFileName = Umbraco.Core.StringExtensions.TrimStart(artifact.ScriptPath.Replace(SystemDirectories.MacroScripts, string.Empty), "/");
                    var partialView = _fileService.GetMacroScript(scriptFileName);
                    if (partialView != null) dependencies.Add(new ArtifactDependency(new StringUdi(Constants.UdiEntityType.MacroScript, partialView.Path.TrimStart(new char[] { '/' })).EnsureClosed(), true, ArtifactDependencyMode.Exist));
                }
            }

            // A macro with no XSLT path, control type or script path returns with an empty
            // dependency collection.
            return artifact;
        }

        #endregion

        #region IUniqueIdentifyingServiceConnector

        /// <summary>
        /// Gives the macro's alias as its unique identifier, which is the same value that
        /// ProcessInit and Pass0 check for collisions.
        /// </summary>
        public string GetUniqueIdentifier(IArtifact artifact)
        {
            var macroArtifact = artifact as MacroArtifact;
            // A non-macro artifact throws an error that names its runtime type.
            if (artifact is MacroArtifact == false)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");
            return macroArtifact.Alias;
        }

        #endregion
    }
}
