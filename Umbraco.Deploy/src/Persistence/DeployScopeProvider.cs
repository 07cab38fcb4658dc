/*
 * Creates Umbraco scopes for deploy work. Each deploy scope uses repeatable-read isolation, a
 * scoped repository cache, a new DeployEventDispatcher and a command timeout taken from deploy
 * settings. A detached scope does not become ambient when created: it is passed to
 * AttachDeployScope to attach it with call context, and later released with DetachScope.
 * CreateDefaultUmbracoCoreScope and UmbracoCoreScopeProvider bypass all deploy settings.
 */
using System;
using System.Data;
using Umbraco.Core.Composing;
using Umbraco.Core.Events;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Extensions;
using Umbraco.Web.Cache;

namespace Umbraco.Deploy.Persistence
{
    public class DeployScopeProvider : IDeployScopeProvider
    {
        private readonly IScopeProvider _scopeProvider;
        private readonly ISignatureService _signatureService;
        private readonly IDistributedCacheBinder _distributedCacheBinder;

        public DeployScopeProvider(IScopeProvider scopeProvider, ISignatureService signatureService, IDistributedCacheBinder distributedCacheBinder)
        {
            _scopeProvider = scopeProvider;
            _signatureService = signatureService;
            _distributedCacheBinder = distributedCacheBinder;
        }

        /// <summary>
        /// Static, so it is read from settings once per process on first use; later setting changes
        /// are ignored. Convert.ToInt32 rounds to the nearest even number, so 30.5 seconds becomes
        /// 30 and 31.5 becomes 32.
        /// </summary>
        private static int DatabaseCommandTimeoutSeconds { get; } =
            Convert.ToInt32(Current.Configs.DeploySettings().DatabaseCommandTimeout.TotalSeconds);

        public IScope CreateDeployScope(bool scopeFileSystems = true)
        {
            // With autoComplete false the scope is not completed automatically, so the caller must
            // complete it.
            var scope = _scopeProvider.CreateScope(
                isolationLevel: IsolationLevel.RepeatableRead,
                repositoryCacheMode: RepositoryCacheMode.Scoped,
                eventDispatcher: new DeployEventDispatcher(_signatureService, _distributedCacheBinder),
                scopeFileSystems: scopeFileSystems,
                callContext: true,
                autoComplete: false);
            // The timeout is set on the scope's database after creation, because CreateScope takes
            // no timeout argument.
            scope.Database.SetCommandTimeout(DatabaseCommandTimeoutSeconds);
            return scope;
        }

        public IScope CreateDetachedDeployScope(bool scopeFileSystems = true)
        {
            var scope = _scopeProvider.CreateDetachedScope(
                isolationLevel: IsolationLevel.RepeatableRead,
                repositoryCacheMode: RepositoryCacheMode.Scoped,
                eventDispatcher: new DeployEventDispatcher(_signatureService, _distributedCacheBinder),
                scopeFileSystems: scopeFileSystems);
            scope.Database.SetCommandTimeout(DatabaseCommandTimeoutSeconds);
            return scope;
        }

        /// <summary>
        /// Uses the provider's defaults, so none of the deploy isolation, dispatcher or timeout
        /// apply.
        /// </summary>
        public IScope CreateDefaultUmbracoCoreScope()
        {
            return _scopeProvider.CreateScope();
        }

        public void AttachDeployScope(IScope scope)
        {
            _scopeProvider.AttachScope(scope, callContext: true);
        }

        public IScope DetachScope()
        {
            return _scopeProvider.DetachScope();
        }

        public IScopeProvider UmbracoCoreScopeProvider()
        {
            return _scopeProvider;
        }
    }
}
