// Stand-in for the host CMS: the redirect url service, keeping the redirects of moved or renamed documents in umbracoRedirectUrl.
using System;
using Umbraco.Core.Persistence;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IRedirectUrlService"/> over the table umbracoRedirectUrl.
    /// </summary>
    public class RedirectUrlService : IRedirectUrlService
    {
        private const string Columns = "id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, contentKey UNIQUEIDENTIFIER NOT NULL, createDateUtc DATETIME NOT NULL, url NVARCHAR(255) NOT NULL, culture NVARCHAR(255) NULL";

        private readonly IScopeProvider _scopeProvider;

        public RedirectUrlService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// Registers a redirect from a url (in a culture) to a document; a url that redirects already now
        /// redirects to that document, as of now.
        /// </summary>
        public void Register(string url, Guid contentKey, string culture = null)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                NodeStore.EnsureTable(db, "umbracoRedirectUrl", Columns);
                var updated = db.Execute("UPDATE umbracoRedirectUrl SET contentKey = @0, createDateUtc = @1 WHERE url = @2 AND COALESCE(culture, '') = @3",
                    contentKey, DateTime.UtcNow, url, culture ?? string.Empty);
                if (updated == 0)
                {
                    db.Execute("INSERT INTO umbracoRedirectUrl (id, contentKey, createDateUtc, url, culture) VALUES (@0, @1, @2, @3, @4)",
                        Guid.NewGuid(), contentKey, DateTime.UtcNow, url, culture);
                }
                scope.Complete();
            }
        }
    }
}
