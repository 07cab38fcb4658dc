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
	/// Connector for templates identified by GUID UDIs; deploys in two passes so that aliases which
	/// swap between templates can be saved without a duplicate alias clash.
	/// </summary>
	[UdiDefinition("template", UdiType.GuidUdi)]
	public class TemplateConnector : ServiceConnectorBase<TemplateArtifact, GuidUdi, ArtifactDeployState<TemplateArtifact, ITemplate>>, IUniqueIdentifyingServiceConnector
	{
		private readonly IFileService _fileService;

		public TemplateConnector(IFileService fileService)
		{
			if (fileService == null) throw new ArgumentNullException(nameof(fileService));
			_fileService = fileService;
		}

		// gets the artifact matching an entity
		// entity may not exist (file not found)
		// if invalid entity type, throws
		public override TemplateArtifact GetArtifact(object o)
		{
			ITemplate template = o as ITemplate;
			if (template == null)
				throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

			return GetArtifact(template.GetUdi(), template);
		}

		// gets the artifact matching a UDI
		// UDI may not exist (either an 'open' range or not found)
		public override TemplateArtifact GetArtifact(GuidUdi udi)
		{
			EnsureType(udi);
			var template = _fileService.GetTemplate(udi.Guid);
			return template == null ? null : Map(udi, template);
		}

		private TemplateArtifact GetArtifact(GuidUdi udi, ITemplate template)
		{
			return template == null ? null : Map(udi, template);
		}

		// processes an artifact = actual deployment
		// this is for the initial pass
		public override ArtifactDeployState<TemplateArtifact, ITemplate> ProcessInit(TemplateArtifact art, IDeployContext context)
		{
			// The rename list is shared through the deploy context so that Pass0 of every template
			// can see which templates are about to give up their current alias.
			var renames = context.Item<List<Guid>>("TemplateConnector.Renames");
			if (renames == null)
			    context.Items["TemplateConnector.Renames"] = renames = new List<Guid>();

			// ensure the UDI type
			EnsureType(art.Udi);

			// get the template
			var template = _fileService.GetTemplate(art.Udi.Guid);

			// if the alias changes, we want to rename the alias
			// which depends on the actual changes, so we need to keep
			// track of it so we can restore the proper alias later
			if (template != null && template.Alias != art.Alias)
                renames.Add(template.Key);

			// detect conflicting templates based on alias
			if (template == null)
			{
				// Only checked when the template is new: an existing template with the same alias
				// but another UDI cannot be replaced, so deployment stops with a collision.
				var conflicting = _fileService.GetTemplate(art.Alias);
				if (conflicting != null && conflicting.GetUdi() != art.Udi)
					throw new ArtifactCollisionException(art, art.Alias, "{Template " + conflicting.GetUdi() + "}");
			}

			return ArtifactDeployState.Create(art, template, this);
		}

		/// <summary>
		/// Pass 0 saves with a possibly temporary alias, pass 1 restores the artifact alias; any
		/// other pass number ends processing.
		/// </summary>
		public override void Process(ArtifactDeployState<TemplateArtifact, ITemplate> state, IDeployContext context, int pass)
		{
			switch(pass)
			{
				case (0):
					Pass0(state, context);
					state.NextPass = 1;
					break;
				case (1):
					Pass1(state);
					state.NextPass = -1;
					break;
				default:
					state.NextPass = -1;
					break;
			}
		}

		// used for processing the first pass
		private void Pass0(ArtifactDeployState<TemplateArtifact, ITemplate> state, IDeployContext context)
		{
			var art = state.Artifact;
			var alias = art.Alias;

			// if not creating, and alias changes
			// it might be that we are swapping two aliases
			// so we need to create with a temp (unique) alias and fix it afterwards
			// otherwise we'd create a duplicate alias exception
			if (state.Entity == null || state.Entity.Alias != alias)
			{
				// make sure the alias is not used, and try to use a temp alias, if that alias is not used either
				// if we don't do that, we may fail (and not deploy) just because the alias is already used
				var renames = context.Item<List<Guid>>("TemplateConnector.Renames");
				// An alias already held by a template listed in the renames may still be taken
				// once that template is renamed, so a temporary alias is used; any other holder
				// makes the alias unusable.
				var conflicting = _fileService.GetTemplate(alias);
				if (conflicting != null)
				{
					// conflicting template is being renamed
					if (!renames.Contains(conflicting.Key))
						throw new InvalidOperationException("Cannot create template with duplicate alias: " + alias);

					// The suffix is the context sequence in four or more hex digits, e.g. sequence
					// 26 gives "home__001A"; Pass1 replaces it with the real alias.
					alias = alias + "__" + context.NextSeq().ToString("X4");
				}
			}

			if (state.Entity == null)
			{
				state.Entity = new TemplateOnDisk(art.Name, alias) { Key = art.Udi.Guid };
			}
			else
			{
				state.Entity.Name = art.Name;
				state.Entity.Alias = alias;
			}

			// master template
			if (art.Master != null)
			{
				// handle specific errors
				art.Master.EnsureType("template");

				// get the master GUID udi
				var gudi = art.Master;

				// get its id and assign
				var master = _fileService.GetTemplate(gudi.Guid);
				if (master == null)
					throw new EnvironmentException("Could not get master template with id " + gudi.Guid + ".");
				// The master must already exist here, which relies on the Match dependency added
				// in Map deploying it first.
				state.Entity.SetMasterTemplate(master);
			}

			_fileService.SaveTemplate(state.Entity);
		}

		/// <summary>
		/// Runs after every template has had its Pass0 save, so the aliases freed by renamed
		/// templates are no longer in use.
		/// </summary>
		private void Pass1(ArtifactDeployState<TemplateArtifact, ITemplate> dart)
		{
			// if nothing changed on previous pass, nothing to do here
			if (dart.Entity.Alias == dart.Artifact.Alias) return;

			// restore alias and save - and ensure the file is perm
			dart.Entity.Alias = dart.Artifact.Alias;
			var onDisk = dart.Entity as TemplateOnDisk;
			if (onDisk != null) onDisk.IsOnDisk = true;
			_fileService.SaveTemplate(dart.Entity);
		}

		private TemplateArtifact Map(GuidUdi udi, ITemplate that)
		{
			var art = new TemplateArtifact(udi);
			var dependencies = new ArtifactDependencyCollection();

			art.Name = that.Name;
			art.Alias = that.Alias;

			// A path such as "~/Views/Home.cshtml" becomes "Home.cshtml", and
			// "~/Master/Site.master" becomes "Site.master", so the file UDI does not depend on the
			// folder layout.
			var path = that.VirtualPath?.TrimStart('~', '/');
			if (!string.IsNullOrWhiteSpace(path))
			{
				if (path.EndsWith(".cshtml")) path = path.TrimStart("Views/");
				if (path.EndsWith(".master")) path = path.TrimStart("Master/");
				art.File = new StringUdi("template-file", path);
				dependencies.Add(new ArtifactDependency(art.File, true, ArtifactDependencyMode.Match));
			}

			// The master is a Match dependency so that the parent template is deployed and
			// identical before this one is processed.
			if (that.MasterTemplateAlias != null)
			{
				var master = _fileService.GetTemplate(that.MasterTemplateAlias);
				if (master == null)
					throw new EnvironmentException("Could not get master template with alias " + that.MasterTemplateAlias + ".");
				art.Master = master.GetUdi();
				dependencies.Add(new ArtifactDependency(art.Master, true, ArtifactDependencyMode.Match));
			}

			art.Dependencies = dependencies;

			return art;
		}

		/// <summary>
		/// The alias is the identity used to match templates across environments apart from their
		/// GUIDs.
		/// </summary>
		public string GetUniqueIdentifier(IArtifact artifact)
		{
			var template = artifact as TemplateArtifact;
			if (template == null)
				throw new InvalidEntityTypeException($"Unexpected entity type \"{artifact.GetType().FullName}\".");

			return template.Alias;
		}

		public override void Explode(UdiRange range, List<Udi> udis)
		{
			EnsureType(range.Udi);

			// if root, return all templates
			if (range.Udi.IsRoot)
			{
				EnsureSelector(range.Selector, "this-and-descendants", "descendants");
				udis.AddRange(_fileService.GetTemplates().Select(e => e.GetUdi()));
				return;
			}

			var id = ((GuidUdi) range.Udi).Guid;
			var template = _fileService.GetTemplate(id);
			// An unknown GUID yields no UDIs instead of failing.
			if (template == null) return;

			switch (range.Selector)
			{
				case "this":
					udis.Add(template.GetUdi());
					break;
				case "this-and-children":
					udis.Add(template.GetUdi());
					udis.AddRange(_fileService.GetTemplateChildren(template.Id).Select(x => x.GetUdi()));
					break;
				case "this-and-descendants":
					udis.Add(template.GetUdi());
					udis.AddRange(_fileService.GetTemplateDescendants(template.Id).Select(x => x.GetUdi()));
					break;
				case "children":
					udis.AddRange(_fileService.GetTemplateChildren(template.Id).Select(x => x.GetUdi()));
					break;
				case "descendants":
					udis.AddRange(_fileService.GetTemplateDescendants(template.Id).Select(x => x.GetUdi()));
					break;
				default:
					throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
			}
		}

		private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };
		private const string OpenUdiName = "ALL TEMPLATES";

		public override NamedUdiRange GetRange(string entityType, string sid, string selector)
		{
			int id;
			if (!int.TryParse(sid, out id))
				throw new ArgumentException("Invalid identifier.", nameof(sid));

			// Id -1 is the open range covering every template.
			if (id == -1)
			{
				EnsureSelector(selector, ValidOpenSelectors);
				return new NamedUdiRange(Udi.Create(Constants.UdiEntityType.Template), OpenUdiName, selector);
			}

			var template = _fileService.GetTemplate(id);
			if (template == null)
				throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

			return GetRange(template, selector);
		}
		public override NamedUdiRange GetRange(GuidUdi udi, string selector)
		{
			EnsureType(udi);

			if (udi.IsRoot)
			{
				EnsureSelector(selector, ValidOpenSelectors);
				return new NamedUdiRange(udi, OpenUdiName, selector);
			}

			var template = _fileService.GetTemplate(udi.Guid);
			if (template == null)
				throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

			return GetRange(template, selector);
		}

		// note: adding master tempplate would break since we'd add the 'system' master template as a dependency here!
		private static NamedUdiRange GetRange(ITemplate template, string selector)
		{
			EnsureSelector(selector, "this", "this-and-children", "this-and-descendants", "children", "descendants");
			return new NamedUdiRange(template.GetUdi(), template.Name, selector);
		}

		public override bool Compare(TemplateArtifact art1, TemplateArtifact art2, ICollection<Difference> differences = null)
		{
			if (art1 == null || art2 == null)
			{
				differences?.Add(new Difference($"Template does not exist in {((art1 == null) ? "source" : "target")} environment."));
				return false;
			}

			// Despite its name, this is true when the checksums match, and that is what is
			// returned.
			var hasDifferences = art1.Checksum == art2.Checksum;
			if (hasDifferences == false && differences != null)
			{
				// Checksum JSON is added only when both sides have it, so the two can be compared.
				differences.Add(new Difference("No differences found, but checksums differ."));
				if (string.IsNullOrWhiteSpace(art1.ChecksumJson) == false && string.IsNullOrWhiteSpace(art2.ChecksumJson) == false)
				{
					differences.Add(new Difference($"Source checksum json: {art1.ChecksumJson}"));
					differences.Add(new Difference($"Target checksum json: {art2.ChecksumJson}"));
				}
			}

			return hasDifferences;
		}
	}
}
