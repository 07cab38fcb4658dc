// Stand-in for the host CMS: the lifetimes of registered services.
namespace Umbraco.Core.Composing
{
    /// <summary>
    /// How long a registered service instance lives.
    /// </summary>
    public enum Lifetime
    {
        /// <summary>A new instance each time it is asked for.</summary>
        Transient,

        /// <summary>One instance per HTTP request.</summary>
        Request,

        /// <summary>One instance for the whole application.</summary>
        Singleton
    }
}
