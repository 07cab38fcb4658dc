// Stand-in for the host CMS: the back-office actions the host knows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Web.Actions
{
    /// <summary>
    /// The back-office actions, one instance per action type.
    /// </summary>
    public class ActionCollection : IEnumerable<IAction>
    {
        private readonly List<IAction> _actions;

        public ActionCollection(IEnumerable<IAction> actions)
        {
            _actions = actions?.ToList() ?? throw new ArgumentNullException(nameof(actions));
        }

        /// <summary>
        /// Gets the action of the given type, or null.
        /// </summary>
        public T GetAction<T>()
            where T : IAction
        {
            return _actions.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Gets the actions whose letters are given (each letter as a one-character string).
        /// </summary>
        public IEnumerable<IAction> GetByLetters(IEnumerable<string> letters)
        {
            var set = new HashSet<string>(letters ?? Enumerable.Empty<string>());
            return _actions.Where(x => set.Contains(x.Letter.ToString())).ToList();
        }

        public IEnumerator<IAction> GetEnumerator() => _actions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
