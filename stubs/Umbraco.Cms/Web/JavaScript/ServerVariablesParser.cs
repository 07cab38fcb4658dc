// Stand-in for the host CMS: the server variables given to the back-office client.
using System;
using System.Collections.Generic;

namespace Umbraco.Web.JavaScript
{
    /// <summary>
    /// Lets plugins add to the server variables that the host gives to the back-office client.
    /// </summary>
    public static class ServerVariablesParser
    {
        /// <summary>
        /// Occurs when the server variables are parsed, before they are sent; handlers may add to
        /// the dictionary.
        /// </summary>
        public static event EventHandler<Dictionary<string, object>> Parsing;

        /// <summary>
        /// Raises <see cref="Parsing"/> over the host's server variables and returns them.
        /// </summary>
        public static Dictionary<string, object> Parse(Dictionary<string, object> items)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            Parsing?.Invoke(null, items);
            return items;
        }
    }
}
