using Umbraco.Core.Scoping;

namespace Umbraco.Deploy.Persistence
{
    /// <summary>
    /// Creates and manages the database scopes used by deploy.
    /// </summary>
    public interface IDeployScopeProvider
    {
        /// <summary>
        /// Creates an ambient scope for Umbraco.Deploy, with a database.
        /// </summary>
        /// <returns>An ambient scope.</returns>
        /// <remarks>
        /// <para>Configures the ambient scope's database's command timeout for Umbraco.Deploy.</para>
        /// <para>Prevents the ambient scope's database from disposing itself while doing stuff.</para>
        /// <para>Completes the ambient scope when it is disposed.</para>
        /// <para>Is safe in references counting.</para>
        /// </remarks>
        IScope CreateDeployScope(bool scopeFileSystems = true);

        /// <summary>
        /// Creates a detached scope for Umbraco.Deploy, with a database.
        /// </summary>
        /// <returns>A detached scope.</returns>
        /// <remarks>
        /// <para>Configures the database's command timeout for Umbraco.Deploy.</para>
        /// <para>Prevents the database from disposing itself while doing stuff.</para>
        /// <para>Completes the scope when it is disposed.</para>
        /// <para>Is safe in references counting.</para>
        /// <para>This can be used to disassociate the scope from the ambient scope,
        /// in order to break the scope chain (and prevent the chained transaction
        /// from being committed).</para>
        /// </remarks>
        IScope CreateDetachedDeployScope(bool scopeFileSystems = true);

        /// <summary>
        /// Plain core scope, without the deploy timeout and completion behaviour.
        /// </summary>
        IScope CreateDefaultUmbracoCoreScope();

        /// <summary>
        /// Makes the given scope ambient again, usually one taken earlier by DetachScope.
        /// </summary>
        void AttachDeployScope(IScope scope);

        /// <summary>
        /// Removes the ambient scope and returns it so it can be attached again.
        /// </summary>
        IScope DetachScope();

        /// <summary>
        /// Underlying core scope provider.
        /// </summary>
        IScopeProvider UmbracoCoreScopeProvider();
    }
}
