// Stand-in for the host CMS: the helper that views and code use to query the published content.
using Umbraco.Core.Models.PublishedContent;

namespace Umbraco.Web
{
    /// <summary>
    /// Queries the published content of the current request's context.
    /// </summary>
    public class UmbracoHelper
    {
        private readonly IUmbracoContextAccessor _umbracoContextAccessor;

        public UmbracoHelper(IUmbracoContextAccessor umbracoContextAccessor)
        {
            _umbracoContextAccessor = umbracoContextAccessor;
        }

        /// <summary>
        /// Gets a published content item by its id, or null when it is not published.
        /// </summary>
        public IPublishedContent Content(int id) => _umbracoContextAccessor.UmbracoContext?.Content.GetById(id);
    }
}
