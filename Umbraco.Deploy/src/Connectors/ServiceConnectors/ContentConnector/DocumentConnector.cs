using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;
using Umbraco.Core.Strings;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Web;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    /// <summary>
    /// Represents the document (content) service connector.
    /// </summary>
    /// <remarks>
    /// <para>The artifact Udi is the value of the document Guid property since it is the only Guid value that deploys
    /// consistently ie is the same on the remote and the local. However, we need to be able to determine whether the value is
    /// a normal value or a Udi that must be translated - using Udis.</para>
    /// <para>Simply obtain with .GetUdi(type) - will always return an "safe" Udi no matter what</para>
    /// </remarks>
    [UdiDefinition("document", UdiType.GuidUdi)]
    public class DocumentConnector : DocumentConnectorBase2
    {
        private readonly IPublicAccessService _paService;
        private readonly IMemberGroupService _memberGroupService;
        private readonly IDeploySettings _deploySettings;
        private readonly IScopeProvider _scopeProvider;
        private readonly IRedirectUrlService _redirectUrlService;
        private readonly UrlSegmentProviderCollection _urlSegmentCollection;
        private readonly IUmbracoContextFactory _umbracoContextFactory;
        private readonly IDomainService _domainService;

        private const string OpenUdiName = "ALL CONTENT";

        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public DocumentConnector(
            IContentService contentService,
            IContentTypeService contentTypeService,
            IMediaTypeService mediaTypeService,
            IFileService fileService,
            IUserService userService,
            IPublicAccessService paService,
            IMemberGroupService memberGroupService,
            ValueConnectorCollection valueConnectors,
            IDeploySettings deploySettings,
            IScopeProvider scopeProvider,
            IRedirectUrlService redirectUrlService,
            UrlSegmentProviderCollection urlSegmentCollection,
            IUmbracoContextFactory umbracoContextFactory,
            ILocalizationService localizationService)
            : this(contentService, contentTypeService, mediaTypeService, fileService, userService, paService, memberGroupService, valueConnectors, deploySettings, scopeProvider, redirectUrlService, urlSegmentCollection, umbracoContextFactory, localizationService, Current.Factory.GetInstance<IDomainService>())
        {
        }

        public DocumentConnector(
            IContentService contentService,
            IContentTypeService contentTypeService,
            IMediaTypeService mediaTypeService,
            IFileService fileService,
            IUserService userService,
            IPublicAccessService paService,
            IMemberGroupService memberGroupService,
            ValueConnectorCollection valueConnectors,
            IDeploySettings deploySettings,
            IScopeProvider scopeProvider,
            IRedirectUrlService redirectUrlService,
            UrlSegmentProviderCollection urlSegmentCollection,
            IUmbracoContextFactory umbracoContextFactory,
            ILocalizationService localizationService,
            IDomainService domainService)
            : base(contentService, contentTypeService, mediaTypeService, fileService, userService, valueConnectors, localizationService)
        {
            _paService = paService;
            _memberGroupService = memberGroupService;
            _deploySettings = deploySettings;
            _scopeProvider = scopeProvider;
            _redirectUrlService = redirectUrlService;
            _urlSegmentCollection = urlSegmentCollection;
            _umbracoContextFactory = umbracoContextFactory;
            _domainService = domainService;
        }

        /// <inheritdoc/>
        public override DocumentArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);
            var content = ContentService.GetById(udi.Guid);
            return content == null ? null : GetArtifact(udi, content, contextCache);
        }

        /// <inheritdoc/>
        protected override DocumentArtifact GetArtifact(GuidUdi udi, IContent content, IContextCache contextCache)
        {
            var art = new DocumentArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            MapToArtifact(art, content, dependencies, contextCache);

            art.DraftVersion = MapVersion(content, dependencies, false, contextCache);
            if (content.Published)
            {
                // A published version is exported only for published content; the draft version is
                // always exported.
                art.PublishedVersion = MapVersion(content, dependencies, true, contextCache);
            }

            art.Schedule = GetSchedule(content);
            art.Domains = GetDomains(content, dependencies, contextCache);

            // map writer
            MapWriter(content, art, contextCache);

            // map cultures
            MapCultureInfos(content, art);

            // map public access rules
            MapPublicAccess(content, art, dependencies, contextCache);

            art.Dependencies = dependencies;

            return art;
        }

        private void MapPublicAccess(IContent content, DocumentArtifact art, ArtifactDependencyCollection dependencies, IContextCache contextCache)
        {
            // Only the entry that protects this exact node is considered; protection inherited
            // from ancestors is not.
            var paEntry = _paService.GetAll().FirstOrDefault(x => x.ProtectedNodeId == content.Id);
            if (paEntry == null)
                return;

            // do not deploy public access if any rule is an account rule
            if (paEntry.Rules.All(x => x.RuleType == "MemberRole"
                                       && x.RuleValue.StartsWith(Umbraco.Core.Constants.Conventions.Member.InternalRolePrefix) == false) == false)
                return;

            var loginNode = ContentService.GetById(paEntry.LoginNodeId);
            if (loginNode == null)
                throw new EnvironmentException($"PublicAccess login node {paEntry.LoginNodeId} could not be found.");
            art.PublicAccessLoginContentId = loginNode.GetUdi();
            // The dependency is flagged as ordering-relevant when the login node is an ancestor of
            // this page. The ancestor check is based on the path.
            dependencies.Add(new ArtifactDependency(art.PublicAccessLoginContentId, IsParent(content, loginNode), ArtifactDependencyMode.Exist));

            var noAccessNode = ContentService.GetById(paEntry.NoAccessNodeId);
            if (noAccessNode == null)
                throw new EnvironmentException($"PublicAccess no-access node {paEntry.NoAccessNodeId} could not be found.");
            art.PublicAccessNoAccessContentId = noAccessNode.GetUdi();
            dependencies.Add(new ArtifactDependency(art.PublicAccessNoAccessContentId, IsParent(content, noAccessNode), ArtifactDependencyMode.Exist));

            var rules = new System.Collections.Generic.List<DocumentArtifact.PublicAccessRule>();
            foreach (var ruleEntry in paEntry.Rules)
            {
                var rule = new DocumentArtifact.PublicAccessRule
                {
                    RuleType = ruleEntry.RuleType,
                    RuleValue = ruleEntry.RuleValue
                };

                rules.Add(rule);

                // Rules whose value does not match an existing member group are still exported,
                // but without a dependency.
                var grp = contextCache.GetMemberGroupByName(_memberGroupService, rule.RuleValue);
                if (grp != null)
                {
                    var grpUdi = grp.GetUdi();
                    dependencies.Add(new ArtifactDependency(grpUdi, false, ArtifactDependencyMode.Exist));
                }
            }

            art.PublicAccessRules = rules;
        }

        private static bool IsParent(IContent content, IContent parent)
        {
            // good enough, won't check whether it's *really* the parent
            return content.Path.Split(',').Contains(parent.Id.ToString());
        }

        /// <inheritdoc/>
        public override ArtifactDeployState<DocumentArtifact, IContent> ProcessInit(DocumentArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            return new DeployState
            {
                Artifact = art,
                Connector = this,
                NextPass = ProcessPasses[0],
            };
        }

        /// <summary>
        /// Pass order: pass 3 creates or moves the document, pass 4 maps properties and publishes,
        /// pass 5 applies public access. Pass 666 is reached only after pass 5 when the Kabum
        /// setting is non-null.
        /// </summary>
        private static readonly int[] ProcessPasses = { 3, 4, 5, 666 };

        /// <inheritdoc />
        public override void Process(ArtifactDeployState<DocumentArtifact, IContent> state, IDeployContext context, int pass)
        {
            state.NextPass = GetNextPass(ProcessPasses, pass);
            switch (pass)
            {
                case 3:
                    Process3((DeployState) state, context, pass);
                    break;
                case 4:
                    Process4((DeployState)state, context, pass);
                    break;
                case 5:
                    Process5(state, context, pass);
                    if (_deploySettings?.Kabum != null)
                        state.NextPass = 666;
                    break;
                case 666:
                    // Throws for any artifact whose name ends with the configured Kabum value.
                    if (!string.IsNullOrEmpty(_deploySettings?.Kabum) && state.Artifact.Name.EndsWith(_deploySettings.Kabum))
                        throw new KabumException(state.Artifact.Udi, "Kabum!");
                    break;
            }
        }

        public void Process3(DeployState state, IDeployContext context, int pass)
        {
            var cache = new DeployContextCache(context);

            var art = state.Artifact;

            // locate content, else create
            var content = state.Entity = ContentService.GetById(art.Udi.Guid);
            // New content is created under the artifact parent, or at the root when it has no
            // parent. The parent must already exist locally.
            if (content == null)
            {
                IContent parent = null;
                if (art.Parent != null)
                {
                    art.Parent.EnsureType("document");
                    parent = ContentService.GetById(art.Parent.Guid);
                    if (parent == null) throw new EnvironmentException("Could not get parent with id " + art.Parent.Guid + ".");
                }

                content = CreateContentFromArtifact(cache, art, parent);
                state.Entity = content;
                // Saving does not move content, so creation places the new node directly under its
                // parent.
                ContentService.Save(content, raiseEvents: true); // does not handle move
            }
            else
            {
                // gets the URL segment *before* properties are mapped, so we get the existing one,
                // not the one that will eventually be deployed with the sent properties
                if (Current.Configs.Settings().WebRouting.DisableRedirectUrlTracking == false)
                    state.OriginalSegment = content.GetUrlSegment(_urlSegmentCollection);

                //This can be null when we're deploying Content for the first time and parents still need to be created
                var parentId = Umbraco.Core.Constants.System.Root;

                if (art.Parent != null)
                {
                    art.Parent.EnsureType("document");
                    var parent = ContentService.GetById(art.Parent.Guid);
                    if (parent == null) throw new EnvironmentException("Could not get parent with id " + art.Parent.Guid + ".");
                    parentId = parent.Id;
                }
                var moving = content.ParentId == parentId ? null : (int?)parentId;
                if (moving != null)
                {
                    ContentService.Move(content, moving.Value);
                    state.Moved = true;
                }

                // A document whose local content type differs from the artifact's type is
                // rejected, not converted.
                if (cache.GetContentTypeById(ContentTypeService, content.ContentTypeId).GetUdi() != art.ContentType)
                    throw new ContentTypeChangedException("Content type changes are not supported.");

                // check cultures
                SetCultureInfos(art, content);
            }
        }

        public void Process4(DeployState state, IDeployContext context, int pass)
        {
            var cache = new DeployContextCache(context);

            var art = state.Artifact;
            var content = state.Entity;
            var contentType = cache.GetContentTypeById(ContentTypeService, content.ContentTypeId);

            // map items that are common to all culture variants
            // then map the draft and published version properties
            // this does not touch the repository nor the database, nothing's saved yet
            MapCommonDocumentProperties(art, content, cache);

            SetSchedule(content, art.Schedule);

            SetDomains(content, art.Domains, cache);

            // get deploy options, if any
            var artifactOptions = new DeployItemOptions();
            // Per-item options are optional. Without them, the default options select no release
            // dates.
            if (context.Items.ContainsKey("Deploy.ArtifactOptions")
                && ((Dictionary<Udi, DeployItemOptions>) context.Items["Deploy.ArtifactOptions"]).TryGetValue(state.Artifact.Udi, out var tempOptions) && tempOptions != null)
            {
                artifactOptions = tempOptions;
            }

            // The published version is mapped and published first. The draft is mapped afterwards
            // and saved on top, so the newest saved values are the draft's while the published
            // values stay as they were.
            if (art.PublishedVersion != null)
            {
                MapVersion(content, contentType, art.PublishedVersion, true, artifactOptions.Cultures.Keys, cache);

                SaveAndUpdatePublishedStatus(content, art, artifactOptions);
                if (state.OriginalSegment != null)
                    RegisterRedirs(state);
            }
            else
            {
                // if the content was published, unpublish it because we are not saving the published version
                if (content.Published)
                    ContentService.Unpublish(content);
            }

            if (art.DraftVersion != null)
            {
                MapVersion(content, contentType, art.DraftVersion, false, artifactOptions.Cultures.Keys, cache);
                ContentService.Save(content, raiseEvents: true);
            }
        }

        private void MapVersion(IContent content, IContentType contentType, DocumentArtifact.DocumentVersion version, bool currentContentIsPublished, IEnumerable<string> culturesToProcess, IContextCache contextCache)
        {
            MapContentProperties(content, contentType.CompositionPropertyTypes, version.Properties, currentContentIsPublished, culturesToProcess, contextCache);
            MapTemplate(content, version.Template);
            // The update date is taken from the source version, not set to the time of the deploy.
            content.UpdateDate = version.UpdateDate;
        }

        internal void SaveAndUpdatePublishedStatus(IContent content, DocumentArtifact art, DeployItemOptions artifactOptions)
        {
            // Invariant content, or an artifact that carries no published culture list, is
            // published or scheduled as a whole using "*".
            if (content.ContentType.VariesByCulture() == false || art.PublishedCultures == null)
            {
                // most simple case: no variant, publish as needed
                if (artifactOptions.ReleaseDate.HasValue)
                {
                    UpdateContentScheduleWithProvidedReleaseDate(content, artifactOptions.ReleaseDate.Value);
                    ContentService.Save(content, raiseEvents: true);
                }
                else
                {
                    ContentService.SaveAndPublish(content, "*", raiseEvents: true);
                }
            }
            else
            {
                // variant content: publish cultures

                var publishCultures = art.PublishedCultures.ToList();
                var hasRelevantArtifactOptions = false;
                var culturesToPublish = new List<string>();
                var culturesToUnpublish = new List<string>();

                // we go through all cultures that are to be processed and depending on the deploy options
                // and on whether the culture is published in the artifact or not, we either schedule the
                // culture's publishing for the specified time or we publish/unpublish it immediately.
                foreach (var culture in content.CultureInfos)
                {
                    // Only cultures selected in the deploy options are touched. Other cultures
                    // keep their current published state.
                    if (ShouldProcessCulture(culture.Culture, artifactOptions.Cultures.Keys) == false)
                        continue;

                    var culturekey = culture.Culture.ToLowerInvariant();
                    // A release date given for a culture takes precedence: that culture is
                    // scheduled rather than published or unpublished immediately.
                    if (artifactOptions.TryGetReleaseDateForCulture(culturekey, out var releaseDate))
                    {
                        UpdateContentScheduleWithProvidedReleaseDate(content, releaseDate.Value, culture.Culture);
                        hasRelevantArtifactOptions = true;
                        continue;
                    }
                    // The comparison is case-insensitive, so "en-US" in the artifact matches a
                    // local culture "en-us".
                    if (publishCultures.InvariantContains(culture.Culture))
                    {
                        culturesToPublish.Add(culture.Culture);
                    }
                    else
                    {
                        culturesToUnpublish.Add(culture.Culture);
                    }
                }

                // One save persists every scheduled release date collected in the loop above
                // before any per-culture publish runs.
                if (hasRelevantArtifactOptions)
                {
                    ContentService.Save(content, raiseEvents: true);
                }

                foreach (var culture in culturesToPublish)
                {
                    ContentService.SaveAndPublish(content, culture, raiseEvents: true);
                }

                foreach (var culture in culturesToUnpublish)
                {
                    ContentService.Unpublish(content, culture);
                }
            }
        }

        private static void UpdateContentScheduleWithProvidedReleaseDate(IContent content, DateTime releaseDate, string culture = "")
        {
            // Clearing first keeps at most one release entry per culture. The empty-string culture
            // addresses the invariant schedule.
            content.ContentSchedule.Clear(culture, ContentScheduleAction.Release);
            content.ContentSchedule.Add(new ContentSchedule(culture, releaseDate, ContentScheduleAction.Release));
        }

        private IEnumerable<DocumentArtifact.ScheduleItem> GetSchedule(IContent content)
        {
            // Dates are marked as Local so that when they are serialized they carry the
            // server-local meaning the schedule stores.
            return content.ContentSchedule.FullSchedule.Select(x => new DocumentArtifact.ScheduleItem
            {
                Id = x.Id,
                Culture = x.Culture,
                Date = DateTime.SpecifyKind(x.Date, DateTimeKind.Local),
                Action = x.Action
            }).ToList();
        }

        private IEnumerable<DocumentArtifact.DocumentDomainInfo> GetDomains(IContent content, ArtifactDependencyCollection dependencies, IContextCache contextCache)
        {
            return _domainService
                .GetAssignedDomains(content.Id, true)
                .Select(x => CreateDocumentDomainInfo(x, dependencies, contextCache))
                .Where(x => x != null)
                .ToList();
        }

        private DocumentArtifact.DocumentDomainInfo CreateDocumentDomainInfo(IDomain domain, ArtifactDependencyCollection dependencies, IContextCache contextCache)
        {
            string isoCode = null;
            if (domain.LanguageId.HasValue)
            {
                var lang = contextCache.GetLanguageById(LocalizationService, domain.LanguageId.Value);
                if (lang != null)
                {
                    isoCode = lang.IsoCode;
                    var langUdi = lang.GetUdi();
                    dependencies.Add(new ArtifactDependency(langUdi, false, ArtifactDependencyMode.Exist));
                }
            }

            return new DocumentArtifact.DocumentDomainInfo
            {
                LanguageIsoCode = isoCode,
                DomainName = domain.DomainName
            };
        }

        private void SetSchedule(IContent content, IEnumerable<DocumentArtifact.ScheduleItem> schedule)
        {
            var model = new ContentScheduleCollection();
            foreach (var item in schedule)
            {
                // Guid.Empty lets the target create new schedule ids. Assigning a whole new
                // collection replaces every existing entry, so an empty artifact schedule clears
                // the local schedule.
                model.Add(new ContentSchedule(Guid.Empty,item.Culture, item.Date, item.Action));
            }

            // Only the model is set here; the schedule is persisted by the saves in Process4.
            content.ContentSchedule = model;
        }

        internal void SetDomains(IContent content, IEnumerable<DocumentArtifact.DocumentDomainInfo> domains, IContextCache contextCache)
        {
            // With DoNothing, local domains are neither added, updated nor deleted.
            if (_deploySettings.AllowDomainsDeploymentOperations == DomainsDeploymentOperations.DoNothing)
                return;

            var existingDomains = _domainService.GetAssignedDomains(content.Id, true).ToList();

            var addedOrUpdatedDomainIds = AddOrUpdateDomains(content, domains, existingDomains, contextCache);
            DeleteRemovedDomains(existingDomains, addedOrUpdatedDomainIds);
        }

        private IList<int> AddOrUpdateDomains(IContent content, IEnumerable<DocumentArtifact.DocumentDomainInfo> domains, IList<IDomain> existingDomains, IContextCache contextCache)
        {
            var addedOrUpdatedDomainIds = new List<int>();
            foreach (var domain in domains)
            {
                ILanguage lang = null;
                if (!string.IsNullOrEmpty(domain.LanguageIsoCode))
                {
                    lang = contextCache.GetLanguageByIsoCode(LocalizationService, domain.LanguageIsoCode);
                    if (lang == null)
                        throw new InvalidOperationException(
                            $"Could not deploy content with Id {content.Key} as language {domain.LanguageIsoCode} could not be found.");
                }

                var domainName = GetLocalDomainName(content, domain);
                // An existing domain with the same local name is updated whatever the operation
                // flags allow, because only its language is rewritten. Its id is recorded so that
                // it is not deleted afterwards.
                var currentDomain = existingDomains.FirstOrDefault(x => x.DomainName == domainName);
                if (currentDomain != null)
                {
                    currentDomain.LanguageId = lang?.Id;
                    _domainService.Save(currentDomain);
                    addedOrUpdatedDomainIds.Add(currentDomain.Id);
                    continue;
                }

                // New domains are created only for the kinds allowed by the flags. The source name
                // is used for this check because the local catch-all name starts with "*" as well.
                if (ShouldHandleDomainRecord(domain.DomainName))
                {
                    var newDomain = new UmbracoDomain(domainName)
                    {
                        RootContentId = content.Id,
                        LanguageId = lang?.Id
                    };

                    var createStatus = _domainService.Save(newDomain);
                    // A failed save is not recorded, so a same-named existing record could still
                    // be removed by the delete step.
                    if (createStatus.Success) 
                        addedOrUpdatedDomainIds.Add(newDomain.Id);
                }
            }
            
            return addedOrUpdatedDomainIds;
        }

        private static string GetLocalDomainName(IContent content, DocumentArtifact.DocumentDomainInfo domain)
        {
            // the domain record name for a catch all is the document Id, so we need to update the part after the *
            return domain.DomainName.StartsWith("*") ? "*" + content.Id : domain.DomainName;
        }

        private void DeleteRemovedDomains(IEnumerable<IDomain> existingDomains, IEnumerable<int> domainIdsCreatedOrUpdated)
        {
            var domainIdsToDelete = GetDomainIdsToDelete(existingDomains, domainIdsCreatedOrUpdated);
            DeleteDomainsByIds(domainIdsToDelete);
        }

        private IList<int> GetDomainIdsToDelete(IEnumerable<IDomain> existingDomains, IEnumerable<int> domainIdsCreatedOrUpdated)
        {
            // based on the settings decide whether or not to delete culture/absolute path domain records that are no longer on the artifact
            // we still need to delete from the deployment target domain records that do not exist in the deployment source anymore
            var domainIdsToDelete = new List<int>();
            // Only domains that were neither created nor updated in this pass are candidates, and
            // of those only the kinds allowed by the flags are deleted.
            foreach (var domain in existingDomains.Where(x => !domainIdsCreatedOrUpdated.Contains(x.Id)))
            {
                if (ShouldHandleDomainRecord(domain.DomainName))
                    domainIdsToDelete.Add(domain.Id);
            }

            return domainIdsToDelete;
        }

        private void DeleteDomainsByIds(IEnumerable<int> domainIdsToDelete)
        {
            foreach (var domainId in domainIdsToDelete)
            {
                var domain = _domainService.GetById(domainId);
                _domainService.Delete(domain);
            }
        }

        /// <summary>
        /// Determine if a domain record should be handled when either creating or deleting
        /// based on the domains deployment operations flags and the domain name
        /// </summary>
        /// <remarks>
        /// current implementation takes in to account that culture domain records are prefixed with * and path records with /
        /// if that ever changes when this gets exposed on the management API, we will need to query the database at this point in time
        /// so that we have the latest domain record option, rather than what the DeploySettings currently is
        /// </remarks>
        private bool ShouldHandleDomainRecord(string domainName)
        {
            if (domainName.StartsWith("*"))
                return _deploySettings.AllowDomainsDeploymentOperations.HasFlag(DomainsDeploymentOperations.Culture);

            if (domainName.StartsWith("/"))
                return _deploySettings.AllowDomainsDeploymentOperations.HasFlag(DomainsDeploymentOperations.AbsolutePath);

            return _deploySettings.AllowDomainsDeploymentOperations.HasFlag(DomainsDeploymentOperations.Hostname);
        }

        private void RegisterRedirs(DeployState state)
        {
            // this test is done at least twice in the content repository because we wouldn't want to register
            // a redirect only to find out that no changes have been made in the save core repository method
            // but for performance reasons we keep it here in order to avoid doing all the redir tracking stuff
            // when no redir tracking happens
            var content = state.Entity;
            // Skip redirect tracking when the URL segment is unchanged and the node did not move,
            // because no route can have changed. OriginalSegment is only set in Process3 for
            // content that already existed and while redirect tracking is enabled, and this method
            // only runs when it is non-null.
            if (content.GetUrlSegment(_urlSegmentCollection) == state.OriginalSegment && state.Moved == false)
                return;

            // create a temp dictionary to record redirects, since each complete after scope is going to complete
            // several scopes, we want to ensure all redirects are bulk processed at once
            var redirects = _scopeProvider.Context.Enlist("Umbraco.Deploy.ServiceConnectors.DocumentConnector.Redirects", ()
                    => new Dictionary<int, RedirInfo>(), // creator
                (completed, items) =>
                {
                    if (completed)
                    {
                        ProcessRedirs(items.Values);
                    }
                },
                200);

            using (var umbCtx = _umbracoContextFactory.EnsureUmbracoContext())
            {
                // only if anything has changed since last published
                var cache = umbCtx.UmbracoContext.ContentCache;
                // Content that is not in the published cache has no old route, so there is nothing
                // to redirect from.
                var publishedContent = cache.GetById(content.Id);
                if (publishedContent == null)
                    return;

                // registering redirects for all descendants is a great performance hit for big trees
                // so let's track the descendants and register the redirects for them AFTER the transaction
                // is complete, and in the background - culture changes may be anything (from 1 node to all
                // nodes!) and that already takes time so making culture changes a background op isn't bad
                foreach (var x in publishedContent.DescendantsOrSelf())
                {
                    // A node already recorded by an ancestor deployed earlier in the same scope
                    // keeps the route captured first. That route is the oldest one, which is what
                    // the redirect must point from.
                    if (redirects.ContainsKey(x.Id))
                        continue;

                    // The route is read from the published cache. Here it still reflects the state
                    // before this deploy's changes reach the cache, so it is treated as the old
                    // route.
                    var oldRoute = cache.GetRouteById(x.Id); // recorded before save, trusted to be the actual route
                    if (oldRoute != null)
                        redirects[x.Id] = new RedirInfo {Id = x.Id, Key = x.Key, OldRoute = oldRoute};
                }
            }
        }

        // NOTE - too risky to do this in the ContentService transaction
        // due a re-publishing that happens in the ContentController when you create new content or save existing content
        // so we run this in the background which means that every step of the way we GetById which will then have correct values
        private void ProcessRedirs(IEnumerable<RedirInfo> redirInfos)
        {
            using (var umbCtx = _umbracoContextFactory.EnsureUmbracoContext())
            {
                var cache = umbCtx.UmbracoContext.ContentCache;
                foreach (var redirInfo in redirInfos)
                {
                    var newRoute = cache.GetRouteById(redirInfo.Id);
                    // A redirect is registered only when the route really changed. Nodes that lost
                    // their route, for example because they were unpublished, are skipped.
                    if (newRoute == null || newRoute == redirInfo.OldRoute) continue;
                    _redirectUrlService.Register(redirInfo.OldRoute, redirInfo.Key, string.Empty);
                }
            }
        }

        public void Process5(ArtifactDeployState<DocumentArtifact, IContent> state, IDeployContext context, int pass)
        {
            var art = state.Artifact;

            // The lookup happens before the branch, but it is only used when access is present in
            // the artifact.
            var entry = _paService.GetAll().FirstOrDefault(x => x.ProtectedNodeId == state.Entity.Id);

            // A null login id means that the source exported no public access, either because
            // there was none or because it held account rules. The local entry is left as it is.
            if (art.PublicAccessLoginContentId == null)
            {
                // public access has been removed
                // existing rules and membership are left alone
                return;
            }
            else
            {
                // note - after this point in the code, we don't destroy anything and we must check
                // that we not destroy other people's stuffs - ie account rules are left alone

                // find login and error nodes
                var loginNode = ContentService.GetById(art.PublicAccessLoginContentId.Guid);
                if (loginNode == null)
                    throw new EnvironmentException($"PublicAccess login node {art.PublicAccessLoginContentId} could not be found.");
                var noAccessNode = ContentService.GetById(art.PublicAccessNoAccessContentId.Guid);
                if (noAccessNode == null)
                    throw new EnvironmentException($"PublicAccess no-access node {art.PublicAccessNoAccessContentId} could not be found.");

                var desiredRules = new List<string>();
                if (art.PublicAccessRules != null)
                {
                    foreach (var rule in art.PublicAccessRules)
                        desiredRules.Add(rule.RuleValue);
                }

                if (entry == null)
                {
                    // create access
                    entry = new PublicAccessEntry(state.Entity, loginNode, noAccessNode, Enumerable.Empty<PublicAccessRule>());
                    _paService.Save(entry);
                }
                else
                {
                    entry.LoginNodeId = loginNode.Id;
                    entry.NoAccessNodeId = noAccessNode.Id;
                }

                // remove the role rules that are not desired anymore, then add the missing ones

                if (entry.Rules != null)
                {
                    foreach (var eRule in entry.Rules.ToArray())
                    {
                        // Account rules on the target are never removed or duplicated. Only
                        // member-group role rules are reconciled.
                        if (eRule.RuleType != "MemberRole"
                            || eRule.RuleValue.StartsWith(Umbraco.Core.Constants.Conventions.Member.InternalRolePrefix))
                            continue; // this is an account rule, ignore

                        if (desiredRules.Contains(eRule.RuleValue))
                        {
                            // A matched rule is dropped from the desired list, so that only the
                            // missing rules are added below.
                            desiredRules.Remove(eRule.RuleValue);
                        }
                        else
                        {
                            entry.RemoveRule(eRule);
                        }
                    }
                }

                foreach (var rule in desiredRules)
                    entry.AddRule(rule, "MemberRole");

                _paService.Save(entry);
            }
        }

        #region State

        public class DeployState : ArtifactDeployState<DocumentArtifact, IContent>
        {
            public string OriginalSegment { get; set; }

            public bool Moved { get; set; }
        }

        private class RedirInfo
        {
            public int Id { get; set; }

            public Guid Key { get; set; }

            public string OldRoute { get; set; }
        }

        #endregion

        #region Explode

        private static readonly string[] ValidOpenSelectors = { "this-and-children", "children", "this-and-descendants", "descendants" };

        public override void Explode(UdiRange range, System.Collections.Generic.List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                foreach (var x in ContentService.GetRootContent())
                {
                    udis.Add(x.GetUdi());
                    // The selector is validated per root node, so an invalid selector still adds
                    // that root node's udi before it throws.
                    EnsureSelector(range, ValidOpenSelectors);
                    switch (range.Selector)
                    {
                        case "this-and-children":
                        case "children":
                            // Paging with int.MaxValue fetches all children in a single page. For
                            // a root range, "children" still includes each root node itself.
                            udis.AddRange(ContentService.GetPagedChildren(x.Id, 0, int.MaxValue, out var totChild).Select(y => y.GetUdi()));
                            break;

                        case "this-and-descendants":
                        case "descendants":
                            udis.AddRange(ContentService.GetPagedDescendants(x.Id, 0, int.MaxValue, out var totDesc).Select(y => y.GetUdi()));
                            break;
                        default:
                            throw new InvalidOperationException("panic: Unknown selector: '" + range.Selector + "'.");
                    }
                }
                return;
            }

            // A missing entity yields nothing, not an error.
            var entity = ContentService.GetById(((GuidUdi)range.Udi).Guid);
            if (entity == null) return;
            switch (range.Selector)
            {
                case "this":
                    udis.Add(entity.GetUdi());
                    break;

                case "this-and-children":
                    udis.Add(entity.GetUdi());
                    udis.AddRange(ContentService.GetPagedChildren(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                    break;

                case "this-and-descendants":
                    udis.Add(entity.GetUdi());
                    udis.AddRange(ContentService.GetPagedDescendants(entity.Id, 0, int.MaxValue, out _).Select(x => x.GetUdi()));
                    break;

                case "children":
                    udis.AddRange(ContentService.GetPagedChildren(entity.Id, 0, int.MaxValue, out var totChild).Select(x => x.GetUdi()));
                    break;

                case "descendants":
                    udis.AddRange(ContentService.GetPagedDescendants(entity.Id, 0, int.MaxValue, out var totDesc).Select(x => x.GetUdi()));
                    break;

                default:
                    throw new InvalidOperationException("panic: Unknown selector: '" + range.Selector + "'.");
            }
        }

        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // handle "all content" types
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (id == Umbraco.Core.Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("document"), OpenUdiName, selector);
            }

            var entity = ContentService.GetById(id);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // handle "all content" types
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            // nothing can be selected via many-at-once method... we need a direct Udi
            var entity = ContentService.GetById(udi.Guid);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        private static NamedUdiRange GetRange(IContent e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion

        protected override IContentTypeComposition GetContentType(IContent content, IContextCache contextCache) => contextCache.GetContentTypeById(ContentTypeService, content.ContentTypeId);

        protected override IContent GetContent(int id, IContextCache contextCache) => ContentService.GetById(id);
    }
}
