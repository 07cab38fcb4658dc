using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Cloud.Configuration
{
    public class StaticFlagPortalUrlResolver : IResolvePortalUrl
    {
        private const string PortalUrl = "https://www.s1.hosting-portal.example/";
        private static readonly List<string> TrustedDomains = new List<string> { "hosting-portal.example", "staging-portal.example", "d1.staging-portal.example", "dev-portal.example" };
        public StaticFlagPortalUrlResolver() { }

        public string ResolvePortalUrl(string currentHostUrl)
        {
            if (currentHostUrl.EndsWith("/"))
            {
                currentHostUrl = currentHostUrl.TrimEnd('/');
            }
            
            if (TrustedDomains.Any(currentHostUrl.EndsWith) == false)
            {
                // make sure the www actually resolves
                return PortalUrl;
            }

            // convert the host url to a www. one that can be resolved            
            return "https://" + ConvertHostUrl(currentHostUrl.TrimEnd()) + "/";
        }

        private static string ConvertHostUrl(string currentHostUrl)
        {
            if (currentHostUrl.ToLowerInvariant().EndsWith("s1.hosting-portal.example"))
            {
                return "www.s1.hosting-portal.example";
            }
            // This must come before the plain staging check, because a d1 host also ends with
            // staging-portal.example and would otherwise map to the plain staging host.
            if (currentHostUrl.ToLowerInvariant().EndsWith("d1.staging-portal.example"))
            {
                return "www.d1.staging-portal.example";
            }
            if (currentHostUrl.ToLowerInvariant().EndsWith("staging-portal.example"))
            {
                return "www.staging-portal.example";
            }
            if (currentHostUrl.ToLowerInvariant().EndsWith("dev-portal.example"))
            {
                return "www.dev-portal.example";
            }

            // default to prod
            return "www.hosting-portal.example";            
        }
    }
}
