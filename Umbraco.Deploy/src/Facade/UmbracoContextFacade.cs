using System;
using Umbraco.Web;
using Umbraco.Web.Composing;

namespace Umbraco.Deploy.Facade
{
    /// <inheritdoc />
    public class UmbracoContextFacade : IUmbracoContextFacade
    {
        /// <inheritdoc />
        public bool ValidateBackOfficeCredentials(string username, string password)
        {
            // Null, empty or whitespace values throw ArgumentNullException before the back-office
            // check runs.
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentNullException(nameof(username));
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException(nameof(password));
            // Relies on a current Umbraco context being available on this call.
            return Current.UmbracoContext.Security.ValidateBackOfficeCredentials(username, password);
        }
    }
}
