using System;
using System.Collections.Generic;

namespace Umbraco.Deploy.Work
{
    internal static class ActionExtensions
    {
        /// <summary>
        /// Runs every action in turn, even when some of them throw.
        /// </summary>
        /// <exception cref="AggregateException">One or more actions have thrown; holds their exceptions.</exception>
        public static void Try(this IEnumerable<Action> actions)
        {
            List<Exception> exceptions = null;
            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    (exceptions ?? (exceptions = new List<Exception>())).Add(e);
                }
            }

            if (exceptions != null)
                throw new AggregateException("One or more actions have failed.", exceptions);
        }
    }
}
