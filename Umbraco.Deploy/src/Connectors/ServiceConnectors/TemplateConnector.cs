using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// Represents a service connector for templates.
    /// </summary>
    [UdiDefinition("template", UdiType.GuidUdi)]
    public class TemplateConnector : ServiceConnectorBase<TemplateArtifact, GuidUdi, ArtifactDeployState<TemplateArtifact, ITemplate>>, IUniqueIdentifyingServiceConnector
    {
        private readonly IFileService _fileService;
        /// <summary>
        /// Key of the per-deploy context item holding the keys of templates whose alias changes in
        /// this deployment; filled in ProcessInit and read in Pass0.
        /// </summary>
        private const string TemplateNameConnectorRenameKey = "TemplateConnector.Renames";

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateConnector"/> class.
        /// </summary>
        public TemplateConnector(IFileService fileService)
        {
            _fileService = fileService;
        }

        /// <inheritdoc/>
        public override TemplateArtifact GetArtifact(object o)
        {
            if (!(o is ITemplate template))
                throw new InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");
            return GetArtifact(template.GetUdi(), template);
        }

        /// <inheritdoc/>
        public override TemplateArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);
            var template = _fileService.GetTemplate(udi.Guid);
            return template == null ? null : Map(udi, template);
        }

        /// <summary>
        /// Gets a deploy artifact of a system .
        /// </summary>
        /// <param name="udi">The requested artifact's entity udi.</param>
        /// <param name="template">The template the artifact should represent.</param>
        /// <returns>The deploy artifact.</returns>
        private TemplateArtifact GetArtifact(GuidUdi udi, ITemplate template)
        {
            return template == null ? null : Map(udi, template);
        }

        /// <inheritdoc />
        public override ArtifactDeployState<TemplateArtifact, ITemplate> ProcessInit(TemplateArtifact art, IDeployContext context)
        {
            // Let's handle alias changes
            var renames = context.Item<List<Guid>>(TemplateNameConnectorRenameKey);
            // The list is created once per deploy context so every template processed in the same
            // deployment adds to, and later checks, the same rename list.
            if (renames == null)
                context.Items[TemplateNameConnectorRenameKey] = renames = new List<Guid>();

            EnsureType(art.Udi);
            var entity = _fileService.GetTemplate(art.Udi.Guid);
            // An existing template whose alias differs will release its old alias, so a clash with
            // that alias in Pass0 can be worked round instead of failing.
            if (entity != null && entity.Alias != art.Alias)
                renames.Add(entity.Key);

            if (entity == null)
            {
                // Only a template that does not exist yet is checked for collision; an existing
                // one is matched by key and may simply be renamed.
                var templateForCheckCollision = _fileService.GetTemplate(art.Alias);
                if (templateForCheckCollision != null && templateForCheckCollision.GetUdi() != art.Udi)
                {
                    // throw a collision exception - cannot create a node if another node with the same alias exists
                    throw new ArtifactCollisionException(art, art.Alias, "{Template " + templateForCheckCollision.GetUdi() + "}");
                }
            }

            return ArtifactDeployState.Create<TemplateArtifact, ITemplate>(art, entity, this);
        }

        /// <inheritdoc />
        public override void Process(ArtifactDeployState<TemplateArtifact, ITemplate> state, IDeployContext context, int pass)
        {
            switch (pass)
            {
                // pass zero = create entity + set name + set alias + set master template
                //  unsafely => name conflict may exist, alias conflict cannot exist
                case 0:
                    Pass0(state, context);
                    // Pass0 may leave a temporary alias, so a second pass is always scheduled.
                    state.NextPass = 1; // but we are not done
                    break;
                // pass 1 = reset alias where required due to unsafe pass0
                //  at that point the entity exists and has its final name, but a temp alias
                case 1:
                    Pass1(state);
                    state.NextPass = -1; // we are done
                    break;
                // Any unexpected pass number just ends processing without touching the entity.
                default:
                    state.NextPass = -1;
                    break;
            }
        }

        /// <inheritdoc />
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);
                // At the root only the open selectors are allowed, and every template is returned
                // regardless of hierarchy.
                udis.AddRange(_fileService.GetTemplates().Select(e => e.GetUdi()));
            }
            else
            {
                var guidUdi = (GuidUdi)range.Udi;

                // Templates are a bit different here, technically they are not
                // true tree entities, they inherit from TreeEntityBase so that
                // we have a path and the ability to create a node tree when necessary,
                // but templates are really more of a sibling tree list, and not a 
                // true hierarchy.
                var entity = _fileService.GetTemplate(guidUdi.Guid);
                // A missing template yields no udis rather than an error.
                if (entity == null)
                    return;

                switch (range.Selector)
                {
                    case "this":
                        udis.Add(entity.GetUdi());
                        break;
                    case "this-and-children":
                        udis.Add(entity.GetUdi());
                        udis.AddRange(_fileService.GetTemplateChildren(entity.Id).Select(x => x.GetUdi()));
                        break;
                    case "this-and-descendants":
                        udis.Add(entity.GetUdi());
                        udis.AddRange(_fileService.GetTemplateDescendants(entity.Id).Select(x => x.GetUdi()));
                        break;
                    case "children":
                        udis.AddRange(_fileService.GetTemplateChildren(entity.Id).Select(x => x.GetUdi()));
                        break;
                    case "descendants":
                        udis.AddRange(_fileService.GetTemplateDescendants(entity.Id).Select(x => x.GetUdi()));
                        break;
                    default:
                        // Selectors not listed here are rejected, even though some of them are
                        // allowed by EnsureSelector for open ranges.
                        throw new InvalidOperationException("panic: Unknown selector: '" + range.Selector + "'.");
                }
            }
        }

        /// <inheritdoc />
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (!int.TryParse(sid, out int id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.Template), OpenUdiName, selector);
            }

            var entity = _fileService.GetTemplate(id);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <inheritdoc />
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _fileService.GetTemplate(udi.Guid);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        /// <inheritdoc />
        public override bool Compare(TemplateArtifact art1, TemplateArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference("Template does not exist in " + (art1 == null ? "source" : "target") + " environment."));
                return false;
            }

            var eq = art1.Checksum == art2.Checksum;
            // With no difference list to fill, the checksum result is all that is needed.
            if (eq || differences == null) return eq;

            // Checksums are the only thing compared, so the detail is limited to the two checksum
            // JSON strings when both are present.
            differences.Add(new Difference("No differences found, but checksums differ."));
            if (!string.IsNullOrWhiteSpace(art1.ChecksumJson) && !string.IsNullOrWhiteSpace(art2.ChecksumJson))
            {
                differences.Add(new Difference("Source checksum json: " + art1.ChecksumJson));
                differences.Add(new Difference("Target checksum json: " + art2.ChecksumJson));
            }

            return false;
        }

        private static NamedUdiRange GetRange(ITemplate e, string selector)
        {
            // A range on one template accepts the selectors that Explode handles for a single
            // template.
            EnsureSelector(selector, "this", "this-and-children", "this-and-descendants", "children", "descendants");
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #region Passes

        private void Pass0(ArtifactDeployState<TemplateArtifact, ITemplate> state, IDeployContext context)
        {
            var art = state.Artifact;

            // Default alias
            var tempAlias = art.Alias;

            // Check alias
            if (state.Entity == null || state.Entity.Alias != tempAlias)
            {
                // Never null here, because ProcessInit always stores the list before any pass
                // runs.
                var renames = context.Item<List<Guid>>(TemplateNameConnectorRenameKey);

                var aliasClash = _fileService.GetTemplate(tempAlias);
                if (aliasClash != null)
                {
                    // If this key has been renamed, then we're okay
                    if (!renames.Contains(aliasClash.Key))
                        throw new InvalidOperationException("Cannot create template with duplicate alias: " + tempAlias);
                    // The clashing template is itself being renamed, so this one takes a temporary
                    // alias such as "home__001A" and gets its real alias back in Pass1.
                    tempAlias = tempAlias + "__" + context.NextSeq().ToString("X4");
                }
            }

            // Get or create
            if (state.Entity == null)
            {
                // The new template takes the artifact's Guid as key so later lookups by udi,
                // including those in Pass1, find it.
                state.Entity = new TemplateOnDisk(art.Name, tempAlias)
                {
                    Key = art.Udi.Guid
                };
            }
            else
            {
                state.Entity.Name = art.Name;
                state.Entity.Alias = tempAlias;
            }

            // Set master template
            // master template has been created + saved at that point (would not enter pass otherwise)
            // -> just get it and set it
            if (art.Master != null)
            {
                // The master must already exist on the target because it is a dependency of this
                // artifact and is deployed first.
                art.Master.EnsureType(Constants.UdiEntityType.Template);
                var master = _fileService.GetTemplate(art.Master.Guid);
                if (master == null)
                    throw new EnvironmentException("Could not get master template with id " + art.Master.Guid + ".");
                state.Entity.SetMasterTemplate(master);
            }

            // Save
            _fileService.SaveTemplate(state.Entity);
        }

        // do not use ShallowCopy, it would carry the _elementKeys - also do not just copy
        // the default _alias since it's temp - also, need to ensure it is IsOnDisk so the
        // right virtual path can be set
        private TemplateOnDisk CreateTemplateOnDisk(ITemplate entity, string alias, string tempAlias)
        {
            // Copies the entity with the final alias, so the result is saved as a template with
            // the real alias.
            var newEntity = ReflectionUtility.GetShallowCopy<TemplateOnDisk>(entity, entity.Name, alias);
            newEntity.IsOnDisk = true;
            newEntity.Alias = alias;

            // virtual path depends on alias- and has not been updated because the
            // above call passes no content and therefore defaults are used - the
            // best we can hope for is that the template did not move, else something
            // is wrong somewhere
            var oldVirtualPath = newEntity.VirtualPath;
            // The path still holds the temporary alias; swapping it in the path, e.g.
            // "~/Views/home__001A.cshtml" becomes "~/Views/home.cshtml", assumes the file did not
            // move.
            var newVirtualPath = oldVirtualPath.Replace(tempAlias, alias);
            newEntity.VirtualPath = newVirtualPath;

            // The copy carries no content, so existing file content is read back so saving does
            // not overwrite it with empty defaults.
            if (File.Exists(IOHelper.MapPath(newVirtualPath)))
            {
                // get the content from disk - the template is saved on the file system but did
                // not carry the content because that content was managed by Umbraco, so
                // we need to get it back again to ensure nothing is going to be lost
                using (var stream = new StreamReader(_fileService.GetTemplateFileContentStream(IOHelper.MapPath(newVirtualPath))))
                {
                    newEntity.Content = stream.ReadToEnd();
                }
            }

            return newEntity;
        }

        private void Pass1(ArtifactDeployState<TemplateArtifact, ITemplate> dart)
        {
            // Pass0 used the real alias, so no rename is needed.
            if (dart.Entity.Alias == dart.Artifact.Alias) return; // nothing to do

            var fixedEntity = CreateTemplateOnDisk(dart.Entity, dart.Artifact.Alias, dart.Entity.Alias);

            // save the template with the right alias (and the right path)
            // this will create a new file for the template, with the right alias,
            // based upon the entity view path - the previous temp file still
            // exists though
            _fileService.SaveTemplate(fixedEntity);
        }
        #endregion

        #region Mapping

        private TemplateArtifact Map(GuidUdi udi, ITemplate template)
        {
            var art = new TemplateArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            // map
            art.Name = template.Name;
            art.Alias = template.Alias;

            // umbraco templates have a path like ~/Views/[path/]alias.cshtml,
            // so file path is app-relative => must trim it so it's not rooted
            // in masterpages, same thing but without the cshtml extension,
            // so, trim both
            var file = template.VirtualPath?.TrimStart('~', '/');

            if (!string.IsNullOrWhiteSpace(file))
            {
                // ensure the path doesn't start with views|masterpages
                if (file.EndsWith(".cshtml")) file = file.TrimStart("Views/");
                if (file.EndsWith(".master")) file = file.TrimStart("Master/");

                // The file link is a dependency that must match on the target, so the template
                // file is deployed with the template.
                art.File = new StringUdi("template-file", file);
                dependencies.Add(new ArtifactDependency(art.File, true, ArtifactDependencyMode.Match));
            }

            if (template.MasterTemplateAlias != null)
            {
                // The master is stored by alias on the template but sent by udi, so it must be
                // looked up; a missing master stops the mapping.
                var master = _fileService.GetTemplate(template.MasterTemplateAlias);
                if (master == null)
                    throw new EnvironmentException("Could not get master template with alias " + template.MasterTemplateAlias + ".");
                art.Master = master.GetUdi();
                dependencies.Add(new ArtifactDependency(art.Master, true, ArtifactDependencyMode.Match));
            }

            art.Dependencies = dependencies;
            return art;
        }
        #endregion

        public string GetUniqueIdentifier(IArtifact artifact)
        {
            if (!(artifact is TemplateArtifact))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");

            TemplateArtifact templateArtifact = (TemplateArtifact)artifact;

            // Templates are identified across environments by alias, not by key.
            return templateArtifact.Alias;
        }

        #region Constants

        private const string OpenUdiName = "ALL TEMPLATES";
        /// <summary>
        /// Only selectors that do not include the root itself can be used on the all-templates
        /// range.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        #endregion
    }
}
