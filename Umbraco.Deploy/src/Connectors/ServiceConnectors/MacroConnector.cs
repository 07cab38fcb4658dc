/*
 * Turns macros into deployable artifacts and writes incoming macro artifacts back through the
 * macro service. GetArtifact looks a macro up by key through the context cache and maps its
 * settings, its properties sorted by key and any partial view dependency into a MacroArtifact.
 * Deploying starts with ProcessInit, which rejects an alias held by a macro with another udi and
 * records in the deploy context's items the keys of existing macros whose alias is changing.
 * Process pass 0 then saves the macro, possibly under a temporary suffixed alias, and pass 1
 * restores the artifact's alias. Explode and GetRange turn a udi or id into udi lists or named
 * ranges, with the root udi standing for all macros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using UmbConstants = Umbraco.Core.Constants;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    // provides the deploy/umbraco connector for macros

    [UdiDefinition(UmbConstants.UdiEntityType.Macro, UdiType.GuidUdi)]
    [ThereBeDragons("Missing macro source")]
    public class MacroConnector : ServiceConnectorBase2<MacroArtifact, GuidUdi, ArtifactDeployState<MacroArtifact, IMacro>>, IUniqueIdentifyingServiceConnector
    {
        private readonly IMacroService _macroService;
        private readonly IFileService _fileService;
        /// <summary>
        /// Selectors accepted for the root udi, which stands for every macro; in Explode a single
        /// macro accepts only "this".
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new[] { "this-and-descendants", "descendants" };
        /// <summary>
        /// Display name of the root range returned by both GetRange overloads.
        /// </summary>
        private const string OpenUdiName = "ALL MACROS";

        public MacroConnector(IMacroService macroService, IFileService fileService)
            : base()
        {
            _macroService = macroService;
            _fileService = fileService;
        }

        // get the artifact (if it exists)
        public override MacroArtifact GetArtifact(object o, IContextCache contextCache)
        {
            // Only IMacro instances are accepted; any other object throws instead of returning
            // null.
            if (!(o is IMacro macro))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");
            return GetArtifact(macro.GetUdi(), macro);
        }

        // get the artifact (if it exists)
        public override MacroArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);

            // A missing macro yields null from the private overload rather than an exception.
            var macro = contextCache.GetMacroByKey(_macroService, udi.Guid);
            return (GetArtifact(udi, macro));
        }

        private MacroArtifact GetArtifact(GuidUdi udi, IMacro macro)
        {
            var dependencies = new ArtifactDependencyCollection();
            // Map fills the dependency collection, which is attached only when a macro was found,
            // so a null macro gives a null artifact.
            var artifact = macro == null ? null : Map(udi, macro, dependencies);
            if (artifact != null)
                artifact.Dependencies = dependencies;
            return artifact;
        }

        // process an artifact (deploy)
        public override ArtifactDeployState<MacroArtifact, IMacro> ProcessInit(MacroArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var contextCache = new DeployContextCache(context);

            var macro = contextCache.GetMacroByKey(_macroService, art.Udi.Guid);
            // An existing macro with this key but a different alias is about to be renamed. Its
            // key is stored under "MacroConnector.Renames" in the context items, so Pass0 of
            // another artifact may take over that alias temporarily. The list is created on first
            // use and shared by all macro artifacts in this deploy context.
            if (macro != null && macro.Alias != art.Alias)
            {
                var renames = context.Item<List<Guid>>("MacroConnector.Renames");
                if (renames == null)
                    context.Items["MacroConnector.Renames"] = renames = new List<Guid>();
                renames.Add(macro.Key);
            }

            // This check runs only when no macro has the artifact's key: another macro holding the
            // alias under a different udi is a collision and stops the deploy here. Alias clashes
            // for macros that already exist are left to Pass0.
            if (macro == null)
            {
                var conflict = contextCache.GetMacroByAlias(_macroService, art.Alias);
                if (conflict != null && conflict.GetUdi() != art.Udi) // macro exists but has wrong guid
                    throw new ArtifactCollisionException(art, art.Alias, "{Macro " + conflict.GetUdi()?.ToString() + "}");
            }

            // Deploying starts at pass 0, which Process handles.
            return ArtifactDeployState.Create(art, macro, this, 0);
        }

        public override void Process(ArtifactDeployState<MacroArtifact, IMacro> state, IDeployContext context, int pass)
        {
            // Pass 0 saves the macro, possibly under a temporary alias, and schedules pass 1,
            // which puts the real alias back. NextPass -1 ends processing, also for any unexpected
            // pass number.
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

        /// <summary>
        /// The root udi expands to the udis of all macros once the selector is checked. A concrete
        /// udi whose macro no longer exists adds nothing; otherwise only that macro is added, since
        /// only "this" is allowed.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);
                udis.AddRange(_macroService.GetAll().Select(e => e.GetUdi()));
            }
            else
            {
                var macro = _macroService.GetById(((GuidUdi)range.Udi).Guid);
                if (macro == null) return;
                EnsureSelector(range.Selector, new[] { "this" });
                udis.Add(macro.GetUdi());
            }
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // The string id must be an integer. The root id gives the open range over all macros,
            // and any other id must name an existing macro.
            if (!int.TryParse(sid, out var id))
                throw new System.ArgumentException("Invalid identifier.", nameof(sid));

            if (id == UmbConstants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(UmbConstants.UdiEntityType.Macro), OpenUdiName, selector);
            }

            var macro = _macroService.GetById(id);
            if (macro == null)
                throw new System.ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(macro, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            // Works like the integer overload but looks the macro up by the udi's guid. The type
            // check runs first, so a udi of another entity type never reaches the service.
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var macro = _macroService.GetById(udi.Guid);
            if (macro == null)
                throw new System.ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(macro, selector);
        }

        private static NamedUdiRange GetRange(IMacro e, string selector)
        {
            // The range is named after the macro's Name, not its alias.
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        private void Pass0(ArtifactDeployState<MacroArtifact, IMacro> state, IDeployContext context)
        {
            var contextCache = new DeployContextCache(context);
            var renames = context.Item<List<Guid>>("MacroConnector.Renames");
            var alias = state.Artifact.Alias;

            // The alias check matters only when a macro is created or its alias changes. If
            // another macro already holds the target alias, it must be one that ProcessInit
            // recorded as being renamed; otherwise this throws. In that case this macro is saved
            // under a suffixed alias: for example "gallery" with sequence 26 becomes
            // "gallery__001A", and Pass1 restores "gallery".
            if (state.Entity == null || state.Entity.Alias != state.Artifact.Alias) // really creating or changing the alias
            {
                var macro = contextCache.GetMacroByAlias(_macroService, alias);
                if (macro != null)
                {
                    if (renames == null || !renames.Contains(macro.Key)) // cannot *create* with duplicate alias, even temp
                        throw new InvalidOperationException("Cannot create macro with duplicate Alias: " + alias);

                    // else it's OK to create and deploy a macro when we are going to delete another macro with the same alias
                    // make sure we are creating with a non-conflicting alias, it will be deleted anyway
                    alias += "__" + context.NextSeq().ToString("X4"); // avoid conflict
                }
            }

            // A new macro gets the artifact's key so later lookups by udi find it. An existing
            // macro has all its settings overwritten, including the possibly suffixed alias.
            if (state.Entity == null)
            {
                state.Entity = new Umbraco.Core.Models.Macro(alias, state.Artifact.Name, state.Artifact.MacroSource, state.Artifact.MacroType, state.Artifact.CacheByPage, state.Artifact.CacheByMember, state.Artifact.DontRender, state.Artifact.UseInEditor, state.Artifact.CacheDuration);
                state.Entity.Key = state.Artifact.Key;
            }
            else
            {
                state.Entity.Alias = alias;
                state.Entity.Name = state.Artifact.Name;
                state.Entity.MacroType = state.Artifact.MacroType;
                state.Entity.MacroSource = state.Artifact.MacroSource;
                state.Entity.CacheByPage = state.Artifact.CacheByPage;
                state.Entity.CacheByMember = state.Artifact.CacheByMember;
                state.Entity.DontRender = state.Artifact.DontRender;
                state.Entity.UseInEditor = state.Artifact.UseInEditor;
                state.Entity.CacheDuration = state.Artifact.CacheDuration;
            }

            // Properties are matched by key, not by alias, so a renamed property keeps its
            // identity.
            IEnumerable<MacroArtifact.MacroProperty> artifactProperties = state.Artifact.Properties;
            var entityProperties = state.Entity.Properties;

            //First we need to determine which ones need to be deleted, if we try to update these
            //items first, it is possible to have an alias collision with a column that needs to be removed
            var toRemove = entityProperties.Values.Where(x => artifactProperties.All(y => y.Key != x.Key)).ToList();
            //remove the ones we don't need
            foreach (var removing in toRemove)
                state.Entity.Properties.Remove(removing);

            //now we will first update the ones with the right key
            var temporaryAliasDictionary = new Dictionary<string, string>();
            // Every new property, and any existing property whose alias would change, first gets a
            // suffixed temporary alias recorded in temporaryAliasDictionary. Example: if two
            // properties swap the aliases "a" and "b", renaming the first to "b" directly would
            // clash with the second, so they become "b__0003" and "a__0004" first and are renamed
            // after the loop.
            foreach (MacroArtifact.MacroProperty artifactProperty in artifactProperties)
            {
                //find the current entity that matches the property by comparing keys
                var entityProperty = entityProperties.Values.FirstOrDefault(x => x.Key == artifactProperty.Key);
                var colAlias = artifactProperty.Alias;

                if (entityProperty != null)
                {
                    //if an entity property is found that has a different alias that the one being deployed, then
                    //we need to handle it
                    if (entityProperty.Alias != artifactProperty.Alias)
                    {
                        //create a temp entry after updates are done
                        var tempAlias = colAlias + "__" + context.NextSeq().ToString("X4");
                        temporaryAliasDictionary[tempAlias] = colAlias;
                        colAlias = tempAlias;
                    }

                    // The current alias locates the property, and the name, sort order, editor and
                    // alias are replaced in one call.
                    entityProperties.UpdateProperty(entityProperty.Alias, artifactProperty.Name, artifactProperty.SortOrder, artifactProperty.EditorAlias, colAlias);
                }
                else
                {
                    //else no entity property has the same key, so we add a new one with a temp alias
                    var tempAlias = colAlias + "__" + context.NextSeq().ToString("X4");
                    temporaryAliasDictionary[tempAlias] = colAlias;
                    colAlias = tempAlias;
                    entityProperty = new MacroProperty(colAlias, artifactProperty.Name, artifactProperty.SortOrder, artifactProperty.EditorAlias);
                    //specify the correct key
                    entityProperty.Key = artifactProperty.Key;
                    state.Entity.Properties.Add(entityProperty);
                }

            }

            //now update the temp properties to their real names, we need to do this separately since there's a constraint on NodeId/Alias
            foreach (var tempAlias in temporaryAliasDictionary)
                state.Entity.Properties.UpdateProperty(tempAlias.Key, null, null, null, tempAlias.Value);

            // One save stores the settings and every property change. After this, only the macro's
            // own alias may still carry a temporary suffix.
            _macroService.Save(state.Entity);
        }

        private void Pass1(ArtifactDeployState<MacroArtifact, IMacro> state)
        {
            var unaliased = state.Artifact.Alias;
            // There is nothing to do when Pass0 did not need a temporary alias.
            if (state.Entity.Alias == unaliased) return;
            state.Entity.Alias = unaliased;
            _macroService.Save(state.Entity);
        }

        private MacroArtifact Map(GuidUdi udi, IMacro macro, ICollection<ArtifactDependency> dependencies)
        {
            var art = new MacroArtifact(udi)
            {
                CacheByMember = macro.CacheByMember,
                CacheByPage = macro.CacheByPage,
                CacheDuration = macro.CacheDuration,
                DontRender = macro.DontRender,
                UseInEditor = macro.UseInEditor,
                Alias = macro.Alias,
                Name = macro.Name,
                MacroType = macro.MacroType,
                MacroSource = macro.MacroSource
            };

            // Sorting by key makes the artifact's property order the same whatever order the
            // macro's property collection yields.
            art.Properties = macro.Properties.Values.Select(x => new MacroArtifact.MacroProperty
            {
                Key = x.Key,
                Alias = x.Alias,
                EditorAlias = x.EditorAlias,
                Name = x.Name,
                SortOrder = x.SortOrder
            })
                .OrderBy(x => x.Key);

            //if it is a partial view macro, we have a dependency
            if (!art.MacroSource.IsNullOrWhiteSpace() && art.MacroSource.Contains(SystemDirectories.MacroPartials))
            {
                // A source under the macro partials directory is cut down to its relative path for
                // the file service lookup. If that partial view exists, it becomes a closed
                // "partial-view-macro" udi with the leading slash trimmed and is added as an
                // Exist-mode dependency. A missing file adds no dependency and causes no failure.
                var partialViewPath = art.MacroSource.Replace(SystemDirectories.MacroPartials, string.Empty);
                var partialView = _fileService.GetPartialViewMacro(partialViewPath);
                if (partialView != null)
                {
                    //Create the dependency for the partial view
                    var dependencyUdi = new StringUdi("partial-view-macro", partialView.Path.TrimStart('/')).EnsureClosed();
                    dependencies.Add(new ArtifactDependency(dependencyUdi, true, ArtifactDependencyMode.Exist));
                }
            }

            return art;
        }

        public string GetUniqueIdentifier(IArtifact artifact)
        {
            if (!(artifact is MacroArtifact macroArtifact))
                    throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");

            // Macros are identified across environments by alias, the same value ProcessInit
            // checks for collisions.
            return macroArtifact.Alias;
        }
    }
}
