using System;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a means to safely create a scope that is detached from any ambiant scope.
    /// </summary>
    internal class AltScope : IDisposable
    {
        private readonly IDeployScopeProvider _deployScopeProvider;
        private Umbraco.Core.Scoping.IScope _scope;

        /// <summary>
        /// Initialize a new instance of the <see cref="AltScope"/> class.
        /// </summary>
        /// <param name="deployScopeProvider"></param>
        /// <remarks>Creates a detached scope that is not ambiant.</remarks>
        internal AltScope(IDeployScopeProvider deployScopeProvider)
        {
            _deployScopeProvider = deployScopeProvider;
            // The scope is created detached, so it never becomes ambient on its own and must be
            // attached through UsingScope.
            _scope = _deployScopeProvider.CreateDetachedDeployScope(true);
        }

        /// <summary>
        /// Creatse and returns a value indicating that the scope is temporarily used.
        /// </summary>
        /// <remarks>While the scope is temporarily used, it overrides any ambiant scope.</remarks>
        public IDisposable UsingScope
        {
            get
            {
                // After Dispose the field is null, so using a disposed instance fails here instead
                // of attaching nothing.
                if (_scope == null)
                    throw new ObjectDisposedException("this");

                // Dispose the returned object to detach the scope again; nest it inside this
                // instance's lifetime.
                return new UsedScope(this, _deployScopeProvider, _scope);
            }
        }

        /// <summary>
        /// Completes the scope transaction.
        /// </summary>
        /// <returns>A value indicating whether the transaction committed.</returns>
        public bool Complete()
        {
            // Throws NullReferenceException if called after Dispose.
            return _scope.Complete();
        }

        /// <summary>
        /// Disposes the scope.
        /// </summary>
        public void Dispose()
        {
            var scope = _scope;
            // Clearing the field before disposing makes repeated Dispose calls no-ops.
            if (scope == null) return;
            _scope = null;

            scope?.Dispose();
        }

        private class UsedScope : IDisposable
        {
            private readonly AltScope _altScope;
            private readonly IDeployScopeProvider _scopeProvider;

            /// <summary>
            /// Initializes a new instance of the <see cref="UsedScope"/> class.
            /// </summary>
            public UsedScope(AltScope altScope, IDeployScopeProvider scopeProvider, Umbraco.Core.Scoping.IScope scope)
            {
                _altScope = altScope;
                _scopeProvider = scopeProvider;

                // Attaching overrides the ambient scope until this object is disposed.
                _scopeProvider.AttachDeployScope(scope);
            }

            /// <summary>
            /// Detaches the scope.
            /// </summary>
            public void Dispose()
            {
                // If the owning AltScope was disposed first, detaching is skipped, because the
                // scope is already gone.
                if (_altScope._scope == null)
                    return; // the alt scope has been disposed - just ignore

                _scopeProvider.DetachScope();
            }
        }
    }
}
