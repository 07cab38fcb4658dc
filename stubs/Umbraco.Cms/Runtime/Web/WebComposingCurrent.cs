// Stand-in for the host CMS: static access to the CMS context of the current request.
namespace Umbraco.Web.Composing
{
    public static class Current
    {
        /// <summary>
        /// The CMS context of the current request or background work, or null.
        /// </summary>
        public static UmbracoContext UmbracoContext
            => Core.Composing.Current.Factory.GetInstance<IUmbracoContextAccessor>().UmbracoContext;
    }
}
