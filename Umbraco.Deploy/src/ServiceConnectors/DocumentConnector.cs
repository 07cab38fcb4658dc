/*
 * Turns a document and its published and draft versions into a deploy artifact, and applies such
 * artifacts back onto the local content tree. On export, GetArtifact maps the shared node data,
 * then the published and/or draft version, plus the schedule, the writer and the public access
 * settings, and records each node, template and member group it references as a dependency. On
 * import, ProcessInit starts a DeployState at pass 3; Process then runs passes 3, 4 and 5 in that
 * order over the same state. Pass 3 finds or creates the node and moves it if needed, pass 4
 * writes the versions and publishes, and pass 5 syncs public access. Renames and moves queue old
 * routes in a per-scope dictionary, and redirects are registered when that scope completes.
 * Explode and GetRange turn a node, or the content root, plus a selector into a set or named range
 * of document udis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using LightInject;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Deploy;
using Umbraco.Core.Events;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;
using Umbraco.Core.Strings;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.ValueConnectors;
using Umbraco.Web;
using Umbraco.Web.Security;
using Umbraco.Web.Routing;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Handles udis of entity type "document", which are Guid based, so a udi's Guid is the content
    /// Key used for every lookup here.
    /// </summary>
    [UdiDefinition("document", UdiType.GuidUdi)]
    public class DocumentConnector : ContentConnectorBase<DocumentArtifact, IContent>
    {
        private readonly IContentService _contentService;
        private readonly IContentTypeService _contentTypeService;
        private readonly IFileService _fileService;
        private readonly IPublicAccessService _paService;
        private readonly IMemberGroupService _memberGroupService;
        private readonly IEntityService _entityService;
        private readonly IDeploySettings _deploySettings;

        /// <summary>
        /// Import passes in the order they run; a state starts at the first entry, 3, and each call
        /// to Process moves it to the next one.
        /// </summary>
        private static readonly int[] ProcessPasses = { 3, 4, 5, 666 };

        #region Constructor

        /// <summary>
        /// The deploy settings are not null-checked; every use of them here goes through the
        /// null-conditional operator.
        /// </summary>
        public DocumentConnector(IContentService contentService, IContentTypeService contentTypeService,
            IFileService fileService, IUserService userService, IPublicAccessService paService, IMemberGroupService memberGroupService, IEntityService entityService,
            ValueConnectorCollection valueConnectors, IDeploySettings deploySettings)
            : base(valueConnectors, userService)
        {
            if (contentService == null) throw new ArgumentNullException("contentService");
            if (contentTypeService == null) throw new ArgumentNullException("contentTypeService");
            if (fileService == null) throw new ArgumentNullException("fileService");
            if (paService == null) throw new ArgumentNullException("paService");
            if (memberGroupService == null) throw new ArgumentNullException("memberGroupService");
            if (entityService == null) throw new ArgumentNullException("entityService");

            _contentService = contentService;
            _contentTypeService = contentTypeService;
            _fileService = fileService;
            _paService = paService;
            _memberGroupService = memberGroupService;
            _entityService = entityService;
            _deploySettings = deploySettings;
        }

        #endregion

        #region Artifacts

        /// <summary>
        /// Throws when the object is not an IContent, so it only accepts documents.
        /// </summary>
        public override DocumentArtifact GetArtifact(object o)
        {
            var document = o as IContent;
            if (document == null) throw new InvalidEntityTypeException(string.Format("Unexpected entity type \"{0}\".", o.GetType().FullName));

            var udi = document.GetUdi();
            return GetArtifact(udi, document);
        }

        /// <summary>
        /// Returns null rather than throwing when no document has the udi's Guid.
        /// </summary>
        public override DocumentArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var document = _contentService.GetById(udi.Guid);
            return document == null ? null : GetArtifact(udi, document);
        }

        /// <summary>
        /// Builds one artifact from the document and gathers all its dependencies into one
        /// collection that is attached at the end.
        /// </summary>
        private DocumentArtifact GetArtifact(GuidUdi udi, IContent content)
        {
            var art = new DocumentArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            Map(art, content, dependencies);

            // A published document exports only its published version. An unpublished one exports
            // its current state as the draft, plus the published version loaded by
            // PublishedVersionGuid when one exists. So a published page with pending edits yields
            // both versions.
            if (content.Published)
            {
                art.PublishedVersion = MapVersion(content, dependencies);
            }
            else
            {
                art.DraftVersion = MapVersion(content, dependencies);
                if (content.HasPublishedVersion)
                {
                    var publishedContent = _contentService.GetByVersion(content.PublishedVersionGuid);
                    if (publishedContent == null) throw new EnvironmentException("Could not find published version.");
                    art.PublishedVersion = MapVersion(publishedContent, dependencies);
                }
            }

            art.ReleaseDate = content.ReleaseDate;
            art.ExpireDate = content.ExpireDate;

            // Stores the writer by username, not id, because ids differ between environments;
            // Process4 resolves it back by name.
            var writer = UserService.GetUserById(content.WriterId);
            art.Writer = writer != null ? writer.Username : null;

            // beware! this is maintained at node level, not per document version
            var entry = _paService.GetAll().FirstOrDefault(x => x.ProtectedNodeId == content.Id);
            // Public access is exported only when every rule is a MemberRole rule whose value
            // lacks the internal role prefix. An entry with no rules at all passes this test,
            // since All over an empty list is true, and is exported with an empty rule list.
            if (entry != null)
            {
                // only keep rules that are MemberRole, with value not starting with the internal role prefix

                if (entry.Rules.All(x => x.RuleType == "MemberRole" && x.RuleValue.StartsWith(Core.Constants.Conventions.Member.InternalRolePrefix) == false))
                {
                    // Both the login and no-access nodes must exist locally; each is exported as a
                    // udi and added as an Exist-mode dependency so it is deployed too.
                    var loginContent = _contentService.GetById(entry.LoginNodeId);
                    if (loginContent == null) throw new EnvironmentException(string.Format("PublicAccess login node {0} could not be found.", entry.LoginNodeId));
                    art.PublicAccessLoginContentId = loginContent.GetUdi();
                    dependencies.Add(new ArtifactDependency((Udi)art.PublicAccessLoginContentId, true, ArtifactDependencyMode.Exist));

                    var noAccessContent = _contentService.GetById(entry.NoAccessNodeId);
                    if (noAccessContent == null) throw new EnvironmentException(string.Format("PublicAccess no-access node {0} could not be found.", entry.NoAccessNodeId));
                    art.PublicAccessNoAccessContentId = noAccessContent.GetUdi();
                    dependencies.Add(new ArtifactDependency((Udi)art.PublicAccessNoAccessContentId, true, ArtifactDependencyMode.Exist));

                    var rules = new List<DocumentArtifact.PublicAccessRule>();
                    foreach (var rule in entry.Rules)
                    {
                        var artifactRule = new DocumentArtifact.PublicAccessRule
                        {
                            RuleType = rule.RuleType,
                            RuleValue = rule.RuleValue
                        };
                        rules.Add(artifactRule);

                        // Rule values are member group names; when a group of that name exists it
                        // becomes a dependency, otherwise the rule is still exported as is.
                        var g = _memberGroupService.GetByName(artifactRule.RuleValue);
                        if (g != null)
                        {
                            var gudi = g.GetUdi();
                            dependencies.Add(new ArtifactDependency((Udi)gudi, true, ArtifactDependencyMode.Exist));
                        }
                    }

                    art.PublicAccessRules = rules;
                }
            }

            art.Dependencies = dependencies;
            return art;
        }

        /// <summary>
        /// Maps one version: its template, if any, becomes an Exist-mode dependency, and the base
        /// class's MapProperties adds whatever its property values depend on.
        /// </summary>
        private DocumentArtifact.DocumentVersion MapVersion(IContent content, ICollection<ArtifactDependency> dependencies)
        {
            var version = new DocumentArtifact.DocumentVersion();

            if (content.Template != null)
            {
                version.Template = content.Template.GetUdi();
                dependencies.Add(new ArtifactDependency((Udi)version.Template, true, ArtifactDependencyMode.Exist));
            }

            version.Properties = MapProperties(content.Properties, dependencies);
            version.UpdateDate = content.UpdateDate;

            return version;
        }

        #endregion

        #region Process

        /// <summary>
        /// Checks the udi's entity type before any work and returns a fresh DeployState, which
        /// Process3 and Process4 cast back to that subclass.
        /// </summary>
        public override ArtifactDeployState<DocumentArtifact, IContent> ProcessInit(DocumentArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var state = new DeployState { Artifact = art, Connector = this, NextPass = ProcessPasses[0] };
            return state;
        }

        /// <summary>
        /// NextPass is set before the switch so that a case can override it, as pass 5 does.
        /// </summary>
        public override void Process(ArtifactDeployState<DocumentArtifact, IContent> state, IDeployContext context, int pass)
        {
            state.NextPass = GetNextPass(ProcessPasses, pass);

            switch (pass)
            {
                case 3:
                    Process3((DeployState)state, context, pass);
                    break;
                case 4:
                    Process4((DeployState)state, context, pass);
                    break;
                case 5:
                    Process5(state, context, pass);
                    // Sends the state to pass 666 whenever Kabum is non-null, even if it is empty.
                    if (_deploySettings?.Kabum != null) state.NextPass = 666;
                    break;
                case 666:
                    // Throws a KabumException only when Kabum is non-empty and the artifact's name
                    // ends with it; otherwise the pass does nothing.
                    if (!string.IsNullOrEmpty(_deploySettings?.Kabum) && state.Artifact.Name.EndsWith(_deploySettings.Kabum))
                        throw new KabumException(state.Artifact.Udi, "Kabum!");
                    break;
            }
        }

        // create new content if required
        public void Process3(DeployState state, IDeployContext context, int pass)
        {
            // Loads the node by the artifact Guid and stores it on the state at once; Process4 and
            // Process5 read state.Entity, so this pass must run first.
            var art = state.Artifact;

            // get UI content for art
            var content = state.Entity = _contentService.GetById(art.Udi.Guid);

            // if it doesn't exist, create it
            // get parent UI (must exist), get content type UI (must exist)
            if (content == null)
            {
                // A null artifact parent means the node sits at the root, created with parent id
                // -1; a non-null parent must already exist locally or the pass fails.
                IContent parent = null;
                if (art.Parent != null)
                {
                    art.Parent.EnsureType(Core.Constants.UdiEntityType.Document);
                    parent = _contentService.GetById(art.Parent.Guid);
                    if (parent == null) throw new EnvironmentException("Could not get parent with id " + art.Parent.Guid + ".");
                }

                art.ContentType.EnsureType(Core.Constants.UdiEntityType.DocumentType);
                var ct = _contentTypeService.GetContentType(art.ContentType.Guid);
                if (ct == null) throw new EnvironmentException("Could not get content type with id " + art.ContentType.Guid + ".");

                content = parent == null
                    ? new Content(art.Name, -1, ct)
                    : new Content(art.Name, parent, ct);

                state.Entity = content;

                // The Key is set from the artifact so the new node keeps the Guid of the source
                // udi and later lookups by udi find it.
                content.Key = art.Key;
                var creator = UserService.GetByUsername(art.Creator);
                // Falls back to user id 0 when no user with the creator's username exists here.
                content.CreatorId = creator?.Id ?? 0;
                content.CreateDate = content.UpdateDate = art.CreateDate;
                _contentService.Save(content);
            }
            else
            {
                // remember the original url segment so that redirects can be registered on publish
                if (UmbracoConfig.For.UmbracoSettings().WebRouting.DisableRedirectUrlTracking == false)
                {
                    state.OriginalSegment = content.GetUrlSegment();
                }

                // -1 is the root parent id, so a null artifact parent compares a node's ParentId
                // against the root.
                int? existingParentId = -1;
                if (art.Parent != null)
                {
                    art.Parent.EnsureType(Core.Constants.UdiEntityType.Document);
                    var existingParent = _contentService.GetById(art.Parent.Guid);
                    if (existingParent == null) throw new EnvironmentException("Could not get parent with id " + art.Parent.Guid + ".");
                    existingParentId = existingParent.Id;
                }

                // Moves only when the parent differs, and flags the state so RegisterRedirs
                // records redirects even if the url segment is unchanged.
                if (content.ParentId != existingParentId)
                {
                    _contentService.Move(content, existingParentId.Value);
                    state.Moved = true;
                }

                var type = content.ContentType;
                // An existing node's content type cannot be changed by a deploy; a mismatch stops
                // the import with an exception.
                if (type.GetUdi() != art.ContentType)
                    throw new ContentTypeChangedException("Content type changes are not supported.");
            }
        }

        // update content, save & (un)publish
        public void Process4(DeployState state, IDeployContext context, int pass)
        {
            // Works on state.Entity as Process3 left it; name, schedule, sort order and writer are
            // shared by both versions and set before either is written.
            var art = state.Artifact;
            var content = state.Entity;
            var type = content.ContentType;

            // map properties

            content.Name = art.Name;

            content.ReleaseDate = art.ReleaseDate;
            content.ExpireDate = art.ExpireDate;

            content.SortOrder = art.SortOrder;

            var creator = UserService.GetByUsername(art.Writer);
            content.WriterId = creator?.Id ?? 0;

            // The published version is written and published first, then the draft is mapped over
            // it and only saved. That leaves the draft as the newest unpublished change on top of
            // the published one.
            if (art.PublishedVersion != null)
            {
                MapProperties(content, type.CompositionPropertyTypes, art.PublishedVersion.Properties);
                MapTemplate(content, art.PublishedVersion.Template);
                content.UpdateDate = art.PublishedVersion.UpdateDate;
                _contentService.SaveAndPublishWithStatus(content);
                // Redirects are considered only after a successful publish path and only for nodes
                // that already existed with tracking enabled.
                if (state.OriginalSegment != null)
                {
                    RegisterRedirs(state);
                }
            }
            else if (content.HasPublishedVersion)
            {
                // if there is no published version to publish,
                // but the node is published, that would actually unpublish the node...
                // so we have to unpublish explicitly
                _contentService.UnPublish(content);
            }

            // Without a draft in the artifact, the node is left as last saved or published above.
            if (art.DraftVersion != null)
            {
                MapProperties(content, type.CompositionPropertyTypes, art.DraftVersion.Properties);
                MapTemplate(content, art.DraftVersion.Template);
                content.UpdateDate = art.DraftVersion.UpdateDate;

                _contentService.Save(content);
            }
        }

        /// <summary>
        /// Sets dispose to true only when it had to create a context, so callers dispose only a
        /// context they made. With no current HTTP context, a SimpleWorkerRequest-based one is
        /// built so that UmbracoContext can be created.
        /// </summary>
        private static void EnsureUmbracoContext(out bool dispose)
        {
            dispose = false;

            if (UmbracoContext.Current != null)
                return;

            dispose = true;
            var httpContext = new HttpContextWrapper(HttpContext.Current ?? new HttpContext(new SimpleWorkerRequest("temp.aspx", "", new StringWriter())));
            UmbracoContext.EnsureContext(httpContext, ApplicationContext.Current, new WebSecurity(httpContext, ApplicationContext.Current), UmbracoConfig.For.UmbracoSettings(), UrlProviderResolver.Current.Providers, true);
        }

        /// <summary>
        /// One pending redirect: the node id for route lookups, the Key the redirect points to, and
        /// the route before the change.
        /// </summary>
        private class RedirInfo
        {
            public int Id { get; set; }
            public Guid Key { get; set; }
            public string OldRoute { get; set; }
        }

        /// <summary>
        /// Returns early when the segment is unchanged and the node was not moved, since its routes
        /// and its descendants' stay the same.
        /// </summary>
        private void RegisterRedirs(DeployState state)
        {
            var content = state.Entity;
            if (content.GetUrlSegment() == state.OriginalSegment
                && !state.Moved)
            {
                return;
            }

            // The dictionary is shared by the whole scope under a fixed key, so every document
            // deployed in that scope adds to one set. Its callback runs when the scope exits and
            // registers redirects only if the scope completed.
            var routesCache = ApplicationContext.Current.ScopeProvider.Context.Enlist(
                "Umbraco.Deploy.ServiceConnectors.DocumentConnector.Redirects",
                () => new Dictionary<int, RedirInfo>(),
                (completed, item) =>
                {
                    if (!completed) return;

                    ProcessRedirs(item.Values);
                }, 200);

            bool disposeCurrentContext;
            EnsureUmbracoContext(out disposeCurrentContext);
            try
            {
                // Routes are read from the content cache for the node and every descendant, since
                // a rename or move of a parent changes all of their urls.
                var cc = UmbracoContext.Current.ContentCache;

                var cachedContent = cc.GetById(content.Id);
                if (cachedContent == null) return;

                foreach (var cachedContentNode in cachedContent.DescendantsOrSelf())
                {
                    // A node already in the dictionary keeps its first recorded route, so
                    // deploying a child after its parent in the same scope does not overwrite the
                    // older route.
                    if (!routesCache.ContainsKey(cachedContentNode.Id))
                    {
                        // well we cannot get the redirect because there's nothing there...
                        var route = cc.GetRouteById(cachedContentNode.Id);

                        // Nodes the cache cannot route have no old url to redirect from and are
                        // skipped.
                        if (route == null)
                        {
                            continue;
                        }

                        routesCache[cachedContentNode.Id] = new RedirInfo()
                        {
                            Id = cachedContentNode.Id,
                            Key = cachedContentNode.GetKey(),
                            OldRoute = route
                        };
                    }
                }
            }
            finally
            {
                if (disposeCurrentContext)
                    UmbracoContext.Current.Dispose();
            }
        }

        /// <summary>
        /// Compares each recorded old route with the route the cache gives now and registers a
        /// redirect from the old route to the node's Key when they differ. A node that now has no
        /// route gets no redirect; for example, a node at /a/ now at /b/ registers /a/ for its Key.
        /// </summary>
        private void ProcessRedirs(IEnumerable<RedirInfo> redirInfos)
        {
            // this *can* be called much later, and then, if the entity is e.g. trashed =
            // we want to keep a trace of what we had and we cannot fail => work with what we have

            var redirectUrlService = ApplicationContext.Current.Services.RedirectUrlService;

            bool disposeCurrentContext;
            EnsureUmbracoContext(out disposeCurrentContext);
            try
            {
                var cc = UmbracoContext.Current.ContentCache;

                foreach (var redirInfo in redirInfos)
                {
                    var route = cc.GetRouteById(redirInfo.Id);
                    if (route != null && route != redirInfo.OldRoute)
                    {
                        redirectUrlService.Register(redirInfo.OldRoute, redirInfo.Key);
                    }
                }
            }
            finally
            {
                if (disposeCurrentContext)
                    UmbracoContext.Current.Dispose();
            }
        }

        // update PA
        public void Process5(ArtifactDeployState<DocumentArtifact, IContent> state, IDeployContext context, int pass)
        {
            // Relies on state.Entity, set in pass 3, to find the node's public access entry.
            var art = state.Artifact;
            // beware! this is maintained at node level, not per document version
            var entry = _paService.GetAll().FirstOrDefault(x => x.ProtectedNodeId == state.Entity.Id);

            // A null login id means the source node had no exported protection. An existing entry
            // here is deleted only when it holds nothing but member-role rules.
            if (art.PublicAccessLoginContentId == null)
            {
                // PA is public

                if (entry == null) return;

                // only keep rules that are MemberRole, with value not starting with the internal role prefix
                if (entry.Rules.All(x => x.RuleType == "MemberRole" && x.RuleValue.StartsWith(Core.Constants.Conventions.Member.InternalRolePrefix) == false))
                    _paService.Delete(entry);

                return;
            }

            // With protection in the artifact, both target nodes must exist locally, as ensured by
            // the Exist dependencies recorded on export.
            var loginContent = _contentService.GetById(art.PublicAccessLoginContentId.Guid);
            if (loginContent == null) throw new EnvironmentException(string.Format("PublicAccess login node {0} could not be found.", art.PublicAccessLoginContentId));
            var noAccessContent = _contentService.GetById(art.PublicAccessNoAccessContentId.Guid);
            if (noAccessContent == null) throw new EnvironmentException(string.Format("PublicAccess no-access node {0} could not be found.", art.PublicAccessNoAccessContentId));

            // Only rule values are kept; every rule is reapplied as a MemberRole rule regardless
            // of the type stored in the artifact.
            var expectedRules = new List<string>();
            if (art.PublicAccessRules != null)
                foreach (var rule in art.PublicAccessRules)
                {
                    expectedRules.Add(rule.RuleValue);
                }

            // A missing entry is created with the resolved login and no-access nodes and no rules,
            // and saved before its rules are reconciled.
            if (entry == null)
            {
                entry = new PublicAccessEntry(state.Entity, loginContent, noAccessContent, Enumerable.Empty<PublicAccessRule>());
                _paService.Save(entry);
            }

            if (entry.Rules != null)
            {
                // Iterates over a copy because RemoveRule changes the entry's rule collection.
                // Matched member-role rules are struck off the expected list, unmatched ones are
                // removed, and rules of any other type are untouched. For example, expected {A, B}
                // against existing {B, C} removes C, keeps B and adds A.
                foreach (var rule in entry.Rules.ToArray())
                {
                    // only keep rules that are MemberRole, with value not starting with the internal role prefix
                    if (rule.RuleType == "MemberRole" && !rule.RuleValue.StartsWith(Core.Constants.Conventions.Member.InternalRolePrefix))
                    {
                        if (expectedRules.Contains(rule.RuleValue))
                        {
                            expectedRules.Remove(rule.RuleValue);
                        }
                        else
                        {
                            entry.RemoveRule(rule);
                        }
                    }
                }
            }

            foreach (var rule in expectedRules)
            {
                entry.AddRule(rule, "MemberRole");
            }

            _paService.Save(entry);
        }

        /// <summary>
        /// A null template udi leaves the current template unchanged; a udi that has no local
        /// template fails the import.
        /// </summary>
        private void MapTemplate(IContent content, GuidUdi artTemplate)
        {
            if (artTemplate == null) return;
            var template = _fileService.GetTemplate(artTemplate.Guid);
            if (template == null) throw new EnvironmentException("Could not find template.");
            content.Template = template;
        }

        #endregion

        #region Explode

        /// <summary>
        /// Selectors allowed on the root range; "this" is absent because the root is not itself a
        /// document.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-children", "children", "this-and-descendants", "descendants" };
        private const string OpenUdiName = "ALL CONTENT";

        /// <summary>
        /// Appends to the caller's list and does not remove duplicates.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // explode root = all contents at root
            if (range.Udi.IsRoot)
            {
                // The root is exploded as each root node plus its children or descendants, so at
                // the root "children" and "descendants" also add the root nodes. If there is no
                // root content, nothing is added.
                foreach (var x in _contentService.GetRootContent())
                {
                    udis.Add(x.GetUdi());

                    EnsureSelector(range, ValidOpenSelectors);
                    switch (range.Selector)
                    {
                        case "this-and-children":
                        case "children":
                            //add the direct children only since this one is at the root
                            udis.AddRange(_contentService.GetChildren(x.Id).Select(e => e.GetUdi()));
                            break;
                        case "this-and-descendants":
                        case "descendants":
                            //add all descendants
                            udis.AddRange(_contentService.GetDescendants(x.Id).Select(e => e.GetUdi()));
                            break;
                        default:
                            throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                    }
                }
                return;
            }

            // otherwise
            var content = _contentService.GetById(((GuidUdi)range.Udi).Guid);
            if (content == null) return;

            switch (range.Selector)
            {
                case "this":
                    udis.Add(content.GetUdi());
                    break;
                case "this-and-children":
                    udis.Add(content.GetUdi());
                    udis.AddRange(_contentService.GetChildren(content.Id).Select(e => e.GetUdi()));
                    break;
                case "this-and-descendants":
                    udis.Add(content.GetUdi());
                    udis.AddRange(_contentService.GetDescendants(content.Id).Select(e => e.GetUdi()));
                    break;
                case "children":
                    udis.AddRange(_contentService.GetChildren(content.Id).Select(e => e.GetUdi()));
                    break;
                case "descendants":
                    udis.AddRange(_contentService.GetDescendants(content.Id).Select(e => e.GetUdi()));
                    break;
                default:
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        /// <summary>
        /// The identifier is an integer node id, where -1 means the content root, for example
        /// "1050" looks up node 1050. Non-numeric or unknown ids throw an ArgumentException naming
        /// "sid".
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            int id;
            if (int.TryParse(sid, out id) == false) throw new ArgumentException("Invalid identifier.", "sid");

            // nasty
            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(Core.Constants.UdiEntityType.Document), OpenUdiName, selector);
            }

            var content = _contentService.GetById(id);
            if (content == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", "sid");

            return GetRange(content, selector);
        }

        /// <summary>
        /// A root udi becomes the open range named "ALL CONTENT", with its selector checked against
        /// the open selectors; any other udi must resolve to an existing node.
        /// </summary>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // nasty
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var content = _contentService.GetById(udi.Guid);
            if (content == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", "udi");

            return GetRange(content, selector);
        }

        /// <summary>
        /// Names the range after the document, with the selector passed through unchecked.
        /// </summary>
        private static NamedUdiRange GetRange(IContent e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion

        #region Utilities

        protected override IContentTypeComposition GetContentType(IContent content)
        {
            return content.ContentType;
        }

        protected override IContent GetContent(int id)
        {
            return _contentService.GetById(id);
        }

        /// <summary>
        /// Import state shared by the passes of one document, recording what RegisterRedirs needs
        /// to decide whether urls changed.
        /// </summary>
        public class DeployState : ArtifactDeployState<DocumentArtifact, IContent>
        {
            // in order to detect a rename, we remember the initial url segment
            public string OriginalSegment { get; set; }

            // set when the content has been moved to another parent
            public bool Moved { get; set; }
        }

        #endregion
    }
}
