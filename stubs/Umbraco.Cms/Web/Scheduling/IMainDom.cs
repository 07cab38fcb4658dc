// Stand-in for the host CMS: the main application domain, which owns background work.
using System;

namespace Umbraco.Web.Scheduling
{
    /// <summary>
    /// The main domain: only the application domain that holds it runs background work.
    /// </summary>
    public interface IMainDom
    {
        /// <summary>Whether this application domain holds the main domain.</summary>
        bool IsMainDom { get; }

        /// <summary>
        /// Registers actions with the main domain. When this domain holds it, <paramref name="install"/>
        /// runs at once and <paramref name="release"/> runs when the domain gives it up (at shutdown);
        /// returns whether this domain holds it.
        /// </summary>
        bool Register(Action install, Action release, int weight = 100);
    }
}
