// Stand-in for the host CMS: how repositories cache within a scope.
namespace Umbraco.Web.Cache
{
    /// <summary>
    /// How the repositories of a scope use the caches.
    /// </summary>
    public enum RepositoryCacheMode
    {
        /// <summary>The scope's default (that of its parent, else the global caches).</summary>
        Unspecified = 0,

        /// <summary>Repositories use the global caches.</summary>
        Default = 1,

        /// <summary>Repositories use caches of the scope, merged into the global ones on completion.</summary>
        Scoped = 2,

        /// <summary>Repositories use no cache.</summary>
        None = 3
    }
}
