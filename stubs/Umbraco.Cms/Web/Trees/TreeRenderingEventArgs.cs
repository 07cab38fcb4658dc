// Stand-in for the host CMS: arguments of the tree rendering events.
using System;
using System.Net.Http.Formatting;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Base arguments of the tree rendering events: the query strings of the tree request.
    /// </summary>
    public class TreeRenderingEventArgs : EventArgs
    {
        public TreeRenderingEventArgs(FormDataCollection queryStrings)
        {
            QueryStrings = queryStrings ?? new FormDataCollection(string.Empty);
        }

        public FormDataCollection QueryStrings { get; }
    }
}
