// Stand-in for the host CMS: an install step's failure, with the view to show.
using System;

namespace Umbraco.Web.Install
{
    /// <summary>
    /// The failure of an install step, with the view (and its model) that explains it.
    /// </summary>
    public class InstallException : Exception
    {
        public InstallException(string message, string view, object viewModel)
            : base(message)
        {
            View = view;
            ViewModel = viewModel;
        }

        public string View { get; }

        public object ViewModel { get; }
    }
}
