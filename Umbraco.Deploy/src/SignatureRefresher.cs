/*
 * Keeps a store of per-entity artifact signatures in step with changes made through the core
 * services. Boot first fills a handler table keyed by sender type and event name, then subscribes
 * to the services' static events. Every handler ends in SetSignature(s) or ClearSignature(s): the
 * first builds each signature with the connector for the entity's Udi type, the second deletes by
 * Udi, and each repository call runs inside its own scope. HandleEvents replays queued event
 * definitions through the handler table, so Boot must run before it. GetSourceDependencies turns
 * schema-mismatch targets into document names, adding parent names to tell apart documents that
 * share a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Core.Deploy;
using Umbraco.Core.Events;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;
using Umbraco.Core.Services.Changes;
using Umbraco.Core.Services.Implement;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Implements <see cref="ISignatureService"/>.
    /// </summary>
    internal class SignatureRefresher : ISignatureService
    {
        /// <summary>
        /// Every repository write below runs inside a scope from this provider; Complete is reached
        /// only if the repository call returns, so an exception leaves the scope uncompleted when
        /// it is disposed.
        /// </summary>
        private readonly IScopeProvider _scopeProvider;
        private readonly ISignatureRepository _repository;
        private readonly IContentService _contentService;
        private readonly ILogger _logger;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IDeploySettings _deploySettings;

        /// <summary>
        /// Outer key is the sender's runtime type and inner key is the event name. Each value holds
        /// the expected args type and a wrapper that casts the untyped args to it. RegisterHandler
        /// fills the table and HandleEvents reads it.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, Tuple<Type, Action<ISignatureService, object>>>> _handlers
            = new Dictionary<Type, Dictionary<string, Tuple<Type, Action<ISignatureService, object>>>>();

        /// <summary>
        /// Holds keys of the form sender type name, underscore, event name. HandleEvents checks
        /// this set before the handler table, so an ignored event is skipped even though no handler
        /// exists for it.
        /// </summary>
        private readonly HashSet<string> _ignored = new HashSet<string>();

        /// <summary>
        /// Only stores its dependencies; no handlers or event subscriptions exist until Boot runs.
        /// </summary>
        public SignatureRefresher(IScopeProvider scopeProvider, ISignatureRepository repository, IContentService contentService, ILogger logger, IServiceConnectorFactory serviceConnectorFactory, IDeploySettings deploySettings)
        {
            _scopeProvider = scopeProvider;
            _repository = repository;
            _contentService = contentService;
            _logger = logger;
            _serviceConnectorFactory = serviceConnectorFactory;
            _deploySettings = deploySettings;
        }

        /// <summary>
        /// The handler table is filled before the static events are wired, so replayed and live
        /// events are both covered once Boot returns. The subscriptions are on static service
        /// events, so they fire for every instance of each service.
        /// </summary>
        public void Boot()
        {
            RegisterHandlers();

            ContentService.Deleted += (service, args) =>
            {
                // Deleted content loses its signatures, looked up by each entity's Udi.
                ClearSignatures(args.DeletedEntities);
            };

            ContentService.Copied += (service, args) =>
            {
                // A copy created inside the recycle bin gets no signature; only a live copy is
                // signed.
                if (args.Copy.Trashed == false)
                    SetSignature(args.Copy);
            };

            ContentService.Trashed += (service, args) =>
            {
                // Trashed items lose their signatures, the same as a delete, even though the
                // entity still exists.
                ClearSignatures(args.MoveInfoCollection.Select(x => x.Entity));
            };

            ContentService.SavedBlueprint += (sender, args) =>
            {
                // Blueprints are signed without a Trashed check.
                SetSignatures(args.SavedEntities);
            };

            ContentService.DeletedBlueprint += (sender, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };

            ContentService.TreeChanged += (sender, args) =>
            {
                // A single notification can carry several changes, and each one is handled on its
                // own.
                foreach (var e in args.Changes)
                {
                    // The switch matches the exact ChangeTypes value, so any value that is not
                    // exactly one of these cases does nothing.
                    switch (e.ChangeTypes)
                    {
                        case TreeChangeTypes.RefreshNode:
                        // RefreshBranch re-signs only e.Item itself; descendants in the branch are
                        // not visited here.
                        case TreeChangeTypes.RefreshBranch:
                            if (e.Item.Trashed == false)
                                SetSignature(e.Item);
                            break;
                        case TreeChangeTypes.Remove:
                            ClearSignature(e.Item.GetUdi());
                            break;
                    }
                }
            };

            MediaService.Saved += (service, args) =>
            {
                // Media saved while in the recycle bin is not signed.
                SetSignatures(args.SavedEntities.Where(x => x.Trashed == false));
            };
            MediaService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            MediaService.Moved += (service, args) =>
            {
                // A move can go into the recycle bin or out of it, so HandleMoved splits the moved
                // items into cleared and re-signed.
                HandleMoved(args);
            };
            MediaService.Trashed += (service, args) =>
            {
                ClearSignatures(args.MoveInfoCollection.Select(x => x.Entity));
            };

            ContentTypeService.Saved += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            ContentTypeService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            ContentTypeService.SavedContainer += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            ContentTypeService.DeletedContainer += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            // Create and both refresh kinds re-sign the type; Remove deletes its signature by Udi.
            // Any other change value is ignored.
            ContentTypeService.Changed += (service, args) =>
            {
                foreach (var e in args.Changes)
                {
                    switch (e.ChangeTypes)
                    {
                        case ContentTypeChangeTypes.Create:
                        case ContentTypeChangeTypes.RefreshMain:
                        case ContentTypeChangeTypes.RefreshOther:
                            SetSignature(e.Item);
                            break;
                        case ContentTypeChangeTypes.Remove:
                            ClearSignature(e.Item.GetUdi());
                            break;
                    }
                }
            };

            MediaTypeService.Saved += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            MediaTypeService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            MediaTypeService.SavedContainer += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            MediaTypeService.DeletedContainer += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            MediaTypeService.Changed += (service, args) =>
            {
                foreach (var e in args.Changes)
                {
                    switch (e.ChangeTypes)
                    {
                        case ContentTypeChangeTypes.Create:
                        case ContentTypeChangeTypes.RefreshMain:
                        case ContentTypeChangeTypes.RefreshOther:
                            SetSignature(e.Item);
                            break;
                        case ContentTypeChangeTypes.Remove:
                            ClearSignature(e.Item.GetUdi());
                            break;
                    }
                }
            };

            MemberTypeService.Saved += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            MemberTypeService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            MemberTypeService.Changed += (service, args) =>
            {
                foreach (var e in args.Changes)
                {
                    switch (e.ChangeTypes)
                    {
                        case ContentTypeChangeTypes.Create:
                        case ContentTypeChangeTypes.RefreshMain:
                        case ContentTypeChangeTypes.RefreshOther:
                            SetSignature(e.Item);
                            break;
                        case ContentTypeChangeTypes.Remove:
                            ClearSignature(e.Item.GetUdi());
                            break;
                    }
                }
            };
            // Member groups are tracked here only when they are not transferred as content;
            // otherwise no member group events are subscribed.
            if (!_deploySettings.TransferMemberGroupsAsContent)
            {
                MemberGroupService.Saved += (service, args) =>
                {
                    SetSignatures(args.SavedEntities);
                };
                MemberGroupService.Deleted += (service, args) =>
                {
                    ClearSignatures(args.DeletedEntities);
                };
            }
            MemberService.Saved += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            MemberService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };

            DataTypeService.Saved += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            DataTypeService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };
            // A data type move affects its signature, unlike content and media type moves, which
            // have no subscription here and are ignored in the handler table.
            DataTypeService.Moved += (service, args) =>
            {
                HandleMoved(args);
            };
            DataTypeService.SavedContainer += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            DataTypeService.DeletedContainer += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };

            FileService.SavedTemplate += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            FileService.DeletedTemplate += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };

            MacroService.Saved += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            MacroService.Deleted += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };

            // Dictionary items get signatures from these events only when they are not transferred
            // as content.
            if (!_deploySettings.TransferDictionaryAsContent)
            {
                LocalizationService.SavedDictionaryItem += (service, args) =>
                {
                    SetSignatures(args.SavedEntities);
                };
                LocalizationService.DeletedDictionaryItem += (service, args) =>
                {
                    ClearSignatures(args.DeletedEntities);
                };
            }

            LocalizationService.SavedLanguage += (service, args) =>
            {
                SetSignatures(args.SavedEntities);
            };
            LocalizationService.DeletedLanguage += (service, args) =>
            {
                ClearSignatures(args.DeletedEntities);
            };

            // Public access entries have no signature of their own. Both a save and a delete
            // re-sign the protected content node instead.
            PublicAccessService.Saved += (service, args) =>
            {
                OnPublicAccessChange(args.SavedEntities);
            };
            PublicAccessService.Deleted += (service, args) =>
            {
                OnPublicAccessChange(args.DeletedEntities);
            };

            // Domains are handled like public access: the domain's root content node is re-signed
            // on both save and delete.
            DomainService.Saved += (service, args) =>
            {
                OnDomainChange(args.SavedEntities);
            };
            DomainService.Deleted += (service, args) =>
            {
                OnDomainChange(args.DeletedEntities);
            };

            // not tracking users
        }

        /// <summary>
        /// Items now in the recycle bin lose their signatures, and all other moved items are
        /// re-signed. For example, moving A into the bin and B into a folder clears A and sets B.
        /// </summary>
        private void HandleMoved<T>(MoveEventArgs<T> args)
            where T : ITreeEntity
        {
            var movedEntities = args.MoveInfoCollection.Select(x => x.Entity).ToArray();
            // Materialised once so the same trashed set is used both for clearing and as the
            // exclusion list for Except.
            var entities = movedEntities.Where(x => x.Trashed).Cast<IEntity>().ToArray();
            ClearSignatures(entities);
            SetSignatures(movedEntities.Cast<IEntity>().Except(entities));
        }

        private void OnPublicAccessChange(IEnumerable<PublicAccessEntry> entries)
        {
            // One cache is shared across all entries of this call, so connectors can reuse lookups
            // made for earlier nodes.
            var contextCache = new DictionaryCache();

            // Node ids that no longer resolve to content and signatures that fail to build are
            // dropped. The query is lazy and runs only when SetSignatures enumerates it.
            var signatures = entries.Select(x => _contentService.GetById(x.ProtectedNodeId))
                .WhereNotNull()
                .Select(x => CreateSignatureOrNull(x, contextCache))
                .WhereNotNull();

            SetSignatures(signatures);
        }

        /// <summary>
        /// Changed the signatures based on the changed domains.
        /// </summary>
        /// <param name="entries">The entries.</param>
        private void OnDomainChange(IEnumerable<IDomain> entries)
        {
            var contextCache = new DictionaryCache();

            // Domains without a root content id are skipped, because there is no node to re-sign.
            var signatures = entries.Where(x => x.RootContentId.HasValue)
                .Select(x => _contentService.GetById(x.RootContentId.Value))
                .WhereNotNull()
                .Select(x => CreateSignatureOrNull(x, contextCache))
                .WhereNotNull();

            SetSignatures(signatures);
        }

        /// <inheritdoc />
        public void RegisterHandler<TSender, TArgs>(string name, Action<ISignatureService, TArgs> handler)
        {
            // The inner dictionary is created on first use for each sender type.
            if (!_handlers.ContainsKey(typeof(TSender)))
                _handlers[typeof(TSender)] = new Dictionary<string, Tuple<Type, Action<ISignatureService, object>>>();
            // Assigning through the indexer means registering the same sender and name again
            // replaces the earlier handler. The wrapper's cast to TArgs relies on HandleEvents
            // having checked the args type first.
            _handlers[typeof(TSender)][name] = Tuple.Create<Type, Action<ISignatureService, object>>(typeof(TArgs), (r, o) => handler(r, (TArgs)o));
        }

        /// <inheritdoc />
        public void RegisterIgnore<TSender>(string name)
        {
            // Builds the same key that HandleEvents creates from the sender's runtime type and the
            // event name.
            var key = typeof(TSender).ToString() + "_" + name;
            if (!_ignored.Contains(key))
                _ignored.Add(key);
        }

        /// <summary>
        /// This table drives HandleEvents and is separate from the live subscriptions in Boot. The
        /// lambdas act through the ISignatureService they receive, and HandleEvents passes the
        /// current instance.
        /// </summary>
        private void RegisterHandlers()
        {
            #region ContentService

            // Content Saved is handled only through replay; Boot has no live ContentService.Saved
            // subscription.
            RegisterHandler<ContentService, SaveEventArgs<IContent>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities.Where(x => x.Trashed == false)));
            RegisterHandler<ContentService, DeleteEventArgs<IContent>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));
            // Uses the static HandleMoved overload, which acts through the passed service rather
            // than this instance.
            RegisterHandler<ContentService, MoveEventArgs<IContent>>("Moved", (refresher, args) => HandleMoved(refresher, args));
            RegisterHandler<ContentService, CopyEventArgs<IContent>>("Copied", (refresher, args) =>
            {
                // since we only get CopyEventArgs for Copy, ignore args.Original and only deal with args.Copy
                if (args.Copy.Trashed == false)
                    refresher.SetSignature(args.Copy);
            });
            RegisterHandler<ContentService, MoveEventArgs<IContent>>("Trashed", (refresher, args) => refresher.ClearSignatures(args.MoveInfoCollection.Select(x => x.Entity)));
            // Published and Unpublished both re-sign the entities in PublishedEntities.
            RegisterHandler<ContentService, PublishEventArgs<IContent>>("Published", (refresher, args) => refresher.SetSignatures(args.PublishedEntities));
            RegisterHandler<ContentService, PublishEventArgs<IContent>>("Unpublished", (refresher, args) => refresher.SetSignatures(args.PublishedEntities));
            RegisterHandler<ContentService, SaveEventArgs<IContent>>("SavedBlueprint", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<ContentService, DeleteEventArgs<IContent>>("DeletedBlueprint", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            // ignore, that one is just for refreshing xml
            RegisterIgnore<ContentService>("TreeChanged");

            #endregion

            #region MediaService

            RegisterHandler<MediaService, SaveEventArgs<IMedia>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities.Where(x => x.Trashed == false)));
            RegisterHandler<MediaService, DeleteEventArgs<IMedia>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));
            RegisterHandler<MediaService, MoveEventArgs<IMedia>>("Moved", (refresher, args) => HandleMoved(refresher, args));
            RegisterHandler<MediaService, MoveEventArgs<IMedia>>("Trashed", (refresher, args) => refresher.ClearSignatures(args.MoveInfoCollection.Select(x => x.Entity)));

            // ignore, that one is just for refreshing xml
            RegisterIgnore<MediaService>("TreeChanged");

            #endregion

            #region ContentTypeService

            RegisterHandler<ContentTypeService, SaveEventArgs<IContentType>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<ContentTypeService, DeleteEventArgs<IContentType>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));
            RegisterHandler<ContentTypeService, SaveEventArgs<EntityContainer>>("SavedContainer", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<ContentTypeService, DeleteEventArgs<EntityContainer>>("DeletedContainer", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            // Content type moves are skipped before the handler lookup, so replaying one does not
            // throw.
            RegisterIgnore<ContentTypeService>("Moved"); // this does NOT affect the signature
            // Every changed item is re-signed whatever its change type, whereas the live Changed
            // subscription in Boot clears the signature on Remove.
            RegisterHandler<ContentTypeService, ContentTypeChange<IContentType>.EventArgs>("Changed", (refresher, args) => refresher.SetSignatures(args.Changes.Select(x => x.Item)));

            #endregion

            #region MediaTypeService

            RegisterHandler<MediaTypeService, SaveEventArgs<IMediaType>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<MediaTypeService, DeleteEventArgs<IMediaType>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));
            RegisterHandler<MediaTypeService, SaveEventArgs<EntityContainer>>("SavedContainer", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<MediaTypeService, DeleteEventArgs<EntityContainer>>("DeletedContainer", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            RegisterIgnore<MediaTypeService>("Moved"); // this does NOT affect the signature
            RegisterHandler<MediaTypeService, ContentTypeChange<IMediaType>.EventArgs>("Changed", (refresher, args) => refresher.SetSignatures(args.Changes.Select(x => x.Item)));

            #endregion

            #region MemberTypeService

            RegisterHandler<MemberTypeService, SaveEventArgs<IMemberType>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<MemberTypeService, DeleteEventArgs<IMemberType>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            RegisterHandler<MemberTypeService, ContentTypeChange<IMemberType>.EventArgs>("Changed", (refresher, args) => refresher.SetSignatures(args.Changes.Select(x => x.Item)));

            #endregion

            #region DataTypeService

            RegisterHandler<DataTypeService, SaveEventArgs<IDataType>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<DataTypeService, DeleteEventArgs<IDataType>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            RegisterHandler<DataTypeService, SaveEventArgs<EntityContainer>>("SavedContainer", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<DataTypeService, DeleteEventArgs<EntityContainer>>("DeletedContainer", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            // Data type moves are routed through HandleMoved, so trashed data types are cleared
            // and the rest are re-signed.
            RegisterHandler<DataTypeService, MoveEventArgs<IDataType>>("Moved", (refresher, args) => HandleMoved(refresher, args)); // but that one, affects the signature

            #endregion

            #region FileService

            RegisterHandler<FileService, SaveEventArgs<ITemplate>>("SavedTemplate", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<FileService, DeleteEventArgs<ITemplate>>("DeletedTemplate", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            #endregion

            #region MacroService

            RegisterHandler<MacroService, SaveEventArgs<IMacro>>("Saved", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<MacroService, DeleteEventArgs<IMacro>>("Deleted", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            #endregion

            // LocalizationService
            RegisterHandler<LocalizationService, SaveEventArgs<IDictionaryItem>>("SavedDictionaryItem", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            // These dictionary and language handlers are registered whatever
            // TransferDictionaryAsContent is set to.
            RegisterHandler<LocalizationService, DeleteEventArgs<IDictionaryItem>>("DeletedDictionaryItem", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));
            RegisterHandler<LocalizationService, SaveEventArgs<ILanguage>>("SavedLanguage", (refresher, args) => refresher.SetSignatures(args.SavedEntities));
            RegisterHandler<LocalizationService, DeleteEventArgs<ILanguage>>("DeletedLanguage", (refresher, args) => refresher.ClearSignatures(args.DeletedEntities));

            // public access
            RegisterHandler<PublicAccessService, SaveEventArgs<PublicAccessEntry>>("Saved", (refresher, args) => OnPublicAccessChange(args.SavedEntities));
            // Both public access handlers call this instance's OnPublicAccessChange, which
            // re-signs the protected nodes.
            RegisterHandler<PublicAccessService, DeleteEventArgs<PublicAccessEntry>>("Deleted", (refresher, args) => OnPublicAccessChange(args.DeletedEntities));
        }

        /// <summary>
        /// Static twin of the instance HandleMoved. It follows the same split but goes through the
        /// given service, which is what the table lambdas pass in.
        /// </summary>
        private static void HandleMoved<T>(ISignatureService refresher, MoveEventArgs<T> args)
            where T : ITreeEntity
        {
            var movedEntities = args.MoveInfoCollection.Select(x => x.Entity).ToArray();
            var entities = movedEntities.Where(x => x.Trashed).Cast<IEntity>().ToArray();
            refresher.ClearSignatures(entities);
            refresher.SetSignatures(movedEntities.Cast<IEntity>().Except(entities));
        }

        /// <inheritdoc />
        public void HandleEvents(IEnumerable<IEventDefinition> events)
        {
            // Order per event: an ignored key is skipped, an unknown sender is skipped silently, a
            // known sender with an unknown event throws, and wrong args throw. Only after all of
            // these is the handler run. A throw stops the loop, and changes from earlier events
            // stay applied.
            foreach (var e in events)
            {
                // The key uses the sender's runtime type, so it must match the exact type used in
                // RegisterHandler or RegisterIgnore; a subclass would not match.
                var key = e.Sender.GetType().ToString() + "_" + e.EventName;
                if (_ignored.Contains(key))
                    continue;

                Dictionary<string, Tuple<Type, Action<ISignatureService, object>>> senderHandlers;
                if (_handlers.TryGetValue(e.Sender.GetType(), out senderHandlers) == false)
                    continue; // no handlers for this sender at all

                Tuple<Type, Action<ISignatureService, object>> eventHandler;
                if (senderHandlers.TryGetValue(e.EventName, out eventHandler) == false)
                    throw new NotSupportedException(string.Format("Event {0}.{1} is not supported.", e.Sender.GetType(), e.EventName));

                // IsInstanceOfType also accepts args derived from the expected type, so the
                // wrapper's cast succeeds for them.
                if (eventHandler.Item1.IsInstanceOfType(e.Args) == false)
                    throw new NotSupportedException(string.Format("Event {0}.{1} expects args of type {2}, not {3}.", e.Sender.GetType(), e.EventName, eventHandler.Item1, e.Args.GetType()));

                eventHandler.Item2(this, e.Args);
            }
        }

        /// <inheritdoc />
        public void SuspendDatabase()
        {
            // Logs and passes straight to the repository with no scope.
            _logger.Info<SignatureRefresher>("Suspend database.");
            _repository.SuspendDatabase();
        }

        /// <inheritdoc />
        public void ResumeDatabase()
        {
            _logger.Info<SignatureRefresher>("Resume database.");
            // Unlike SuspendDatabase, resuming runs in a scope that is completed after the
            // repository call.
            using (var scope = _scopeProvider.CreateScope())
            {
                _repository.ResumeDatabase();
                scope.Complete();
            }
        }

        /// <inheritdoc />
        public void SetSignature(IEntity entity)
        {
            // A fresh cache per single entity, so nothing is shared with other calls.
            var contextCache = new DictionaryCache();
            var signature = CreateSignatureOrNull(entity, contextCache);
            // When the signature cannot be built, nothing is written and any signature already
            // stored for the entity is left untouched.
            if (signature != null)
                SetSignature(signature);
        }

        /// <inheritdoc />
        public void SetSignature(IArtifactSignature signature)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                _repository.SetSignature(signature);
                scope.Complete();
            }
        }

        /// <inheritdoc />
        public void SetSignatures(IEnumerable<IEntity> entities)
        {
            // This outer scope wraps the nested scope opened by the signature overload. The Select
            // is lazy, so signatures are built while the repository enumerates them, inside both
            // scopes and with one shared cache.
            using (var scope = _scopeProvider.CreateScope())
            {
                var contextCache = new DictionaryCache();
                var signatures = entities
                    .Select(x => CreateSignatureOrNull(x, contextCache))
                    .WhereNotNull();
                SetSignatures(signatures);
                scope.Complete();
            }
        }

        /// <inheritdoc />
        public void SetSignatures(IEnumerable<IArtifactSignature> signatures)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                // Receives the signatures as a sequence and enumerates it itself, so any lazy
                // building happens during this call.
                _repository.SetSignatures(signatures);
                scope.Complete();
            }
        }

        /// <summary>
        /// Resolves the entity's Udi, picks the connector registered for its entity type and asks
        /// it for the artifact.
        /// </summary>
        private IArtifactSignature CreateSignatureOrNull(IEntity entity, IContextCache contextCache)
        {
            try
            {
                var udi = entity.GetUdi();
                var connector = _serviceConnectorFactory.GetConnector(udi.EntityType);
                return connector.GetArtifact((object)entity, contextCache);
            }
            catch
            {
                return null;
            }
        }

        /// <inheritdoc />
        public void ClearSignatures()
        {
            // Deletes every stored signature in one repository call.
            using (var scope = _scopeProvider.CreateScope())
            {
                _repository.DeleteSignatures();
                scope.Complete();
            }
        }

        /// <inheritdoc />
        public void ClearSignatures(IEnumerable<IEntity> entities)
        {
            // Udis are computed lazily, when the repository enumerates the sequence inside the
            // scope of the Udi overload.
            ClearSignatures(entities.Select(x => x.GetUdi()));
        }

        /// <inheritdoc />
        public void ClearSignatures(IEnumerable<Udi> udis)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                _repository.DeleteSignatures(udis);
                scope.Complete();
            }
        }

        /// <inheritdoc />
        public void ClearSignature(Udi udi)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                // Removes the signature for one Udi. Tree Remove changes use this because only the
                // item's Udi is needed.
                _repository.DeleteSignature(udi);
                scope.Complete();
            }
        }

        /// <inheritdoc />
        public IEnumerable<string> GetSourceDependencies(IList<SchemaMismatchException.MismatchDetails> targets, IEnumerable<Udi> sourceUdis)
        {
            // Takes a list of targets which we have determined has a schema mismatch (that includes a dependant document)
            // Gets the udis of the dependant documents
            // Checks if they in turn have mismatches

            // The list of udis are those source udis that have caused a problem
            var dependenciesByTarget = _repository.GetSourceDependencies(targets.Select(x => x.Udi), sourceUdis);

            // Dictionary for keeping track of the content names (key) as these will not
            // have a unique key constraint in the database, which means there could
            // be two documents with the same name but with different udis
            var contentWithSchemaMismatches = new Dictionary<string, HashSet<Udi>>();

            // Get the dependencies of the targets, as this is the list of content
            // that has caused the schema mismatch
            foreach (var detailsToTest in targets)
            {
                // Targets with no dependency entry contribute nothing.
                if (dependenciesByTarget.ContainsKey(detailsToTest.Udi))
                {
                    foreach (var udi in dependenciesByTarget[detailsToTest.Udi])
                    {
                        // Only documents are considered
                        if (udi.EntityType.Equals("document", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Returns null for Udis that are not Guid-based or whose content is
                            // gone, and such entries are skipped.
                            var contentFromUdi = GetContentFromUdi(udi);
                            if (contentFromUdi != null)
                            {
                                // Add item to dictionary, which allows for multiple matches
                                // for the same key
                                if (contentWithSchemaMismatches.ContainsKey(contentFromUdi.Name))
                                {
                                    // A Udi reached through several targets is recorded once per
                                    // name.
                                    if (!contentWithSchemaMismatches[contentFromUdi.Name].Contains(udi))
                                    {
                                        contentWithSchemaMismatches[contentFromUdi.Name].Add(udi);
                                    }
                                }
                                else
                                {
                                    contentWithSchemaMismatches.Add(contentFromUdi.Name, new HashSet<Udi>() { udi });
                                }
                            }
                        }
                    }
                }
            }

            // The set is returned as the enumerable, so names appear once each in no set order.
            return GetContentNamesFromDictionary(contentWithSchemaMismatches);
        }

        /// <summary>
        /// A name held by more than one Udi is replaced by one label per Udi that includes its
        /// parent's name; a name held by one Udi is added as is. For example, "Home" under "Site A"
        /// and under "Site B" yields "Home (Parent: Site A)" and "Home (Parent: Site B)". Two
        /// same-named documents under one parent give equal labels, and the set keeps only one.
        /// </summary>
        private ISet<string> GetContentNamesFromDictionary(Dictionary<string, HashSet<Udi>> contentNameDictionary)
        {
            HashSet<string> contentNames = new HashSet<string>();

            foreach (var key in contentNameDictionary.Keys)
            {
                // Count is the number of distinct Udis sharing this name.
                if (contentNameDictionary[key].Count > 1)
                {
                    foreach (var contentName in from udi in contentNameDictionary[key] select GetContentNameWithParent(key, udi)
                                                into name
                                                where !contentNames.Contains(name)
                                                select name)
                    {
                        contentNames.Add(contentName);
                    }
                }
                else
                {
                    if (!contentNames.Contains(key))
                    {
                        contentNames.Add(key);
                    }
                }
            }

            return contentNames;
        }

        /// <summary>
        /// Build a content name with the parent
        /// </summary>
        /// <param name="key"></param>
        /// <param name="udi"></param>
        /// <returns></returns>
        private string GetContentNameWithParent(string key, Udi udi)
        {
            // The content is fetched again by Udi; only Udis that resolved earlier reach this
            // method.
            var content = GetContentFromUdi(udi);
            var parentId = content.ParentId;
            // A ParentId of 0 returns the bare name with no parent suffix.
            if (parentId == 0)
            {
                return key;
            }

            var parent = _contentService.GetById(parentId);
            // A parent that cannot be loaded also falls back to the bare name. Otherwise "Home"
            // with parent "Site A" becomes "Home (Parent: Site A)".
            return parent == null ? key : key + " (Parent: " + parent.Name + ")";
        }

        private IContent GetContentFromUdi(Udi udi)
        {
            // Only Guid-based Udis are looked up; any other Udi kind gives null without querying
            // the content service.
            return udi is GuidUdi ? _contentService.GetById(((GuidUdi)udi).Guid) : null;
        }
    }
}
