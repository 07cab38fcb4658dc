// Stand-in for the host CMS: the main domain of the site. The stand-in host runs one application domain per site,
// so that domain holds the main domain from boot until it terminates.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Logging;
using Umbraco.Web.Scheduling;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Holds the main domain: the install actions registered with it run at once, the release actions run, heaviest
    /// first, when the runtime terminates.
    /// </summary>
    public class MainDom : IMainDom
    {
        private readonly object _locker = new object();
        private readonly List<KeyValuePair<int, Action>> _releases = new List<KeyValuePair<int, Action>>();
        private readonly ILogger _logger;
        private bool _released;

        public MainDom(ILogger logger)
        {
            _logger = logger;
        }

        public bool IsMainDom
        {
            get
            {
                lock (_locker)
                    return _released == false;
            }
        }

        public bool Register(Action install, Action release, int weight = 100)
        {
            lock (_locker)
            {
                if (_released)
                    return false;
                install?.Invoke();
                if (release != null)
                    _releases.Add(new KeyValuePair<int, Action>(weight, release));
                return true;
            }
        }

        /// <summary>
        /// Releases the main domain: runs the release actions, by descending weight.
        /// </summary>
        internal void Release()
        {
            List<Action> releases;
            lock (_locker)
            {
                if (_released)
                    return;
                _released = true;
                releases = _releases.OrderByDescending(x => x.Key).Select(x => x.Value).ToList();
                _releases.Clear();
            }

            foreach (var release in releases)
            {
                try
                {
                    release();
                }
                catch (Exception exception)
                {
                    _logger.Error<MainDom>(exception, "A release action of the main domain failed.");
                }
            }
        }
    }
}
