namespace Umbraco.Deploy.Cloud.Configuration
{
    /// <summary>
    /// Defines the PortalUrl resolver.
    /// </summary>
    public interface IResolvePortalUrl
    {
        /// <summary>
        /// Resolves the portal URL using the specified hostname.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        string ResolvePortalUrl(string hostname);
    }
}
