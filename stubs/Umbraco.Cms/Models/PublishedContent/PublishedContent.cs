// Stand-in for the host CMS: published content as the front end sees it.
using System;
using System.Collections.Generic;

namespace Umbraco.Core.Models.PublishedContent
{
    /// <summary>
    /// A published document.
    /// </summary>
    public interface IPublishedContent
    {
        int Id { get; }

        Guid Key { get; }

        string Name { get; }

        int Level { get; }

        string Path { get; }

        int SortOrder { get; }

        IPublishedContent Parent { get; }

        IEnumerable<IPublishedContent> Children { get; }

        /// <summary>
        /// Gets the route of the content for a culture (null for invariant), e.g. "/about/team/".
        /// </summary>
        string GetRoute(string culture = null);
    }

    /// <summary>
    /// The forms of url.
    /// </summary>
    public enum UrlMode
    {
        Default,
        Relative,
        Absolute,
        Auto
    }
}
