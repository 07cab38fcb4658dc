/*
 * Picks the configuration entry that applies to one back office user from the manager's cached
 * list, with GetDefaultConfig as the last resort.
 */
using System;
using System.Linq;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Cloud.Models;

namespace Umbraco.Deploy.Cloud.Configuration
{
    internal static class BackOfficeUserConfigManagerExtensions
    {
        public static BackOfficeUserConfigElement GetBackOfficeUserConfig(this BackOfficeUserConfigManager userConfigMgr, ILogger logger, BackOfficeUser user)
        {
            if (user == null) throw new ArgumentNullException("user");

            var userConfigs = userConfigMgr.GetBackOfficeConfiguration();

            var userConfig = userConfigs.FirstOrDefault(x => x.CloudUserType == "*");

            if (userConfigs.Any(x => string.IsNullOrWhiteSpace(x.EmailMatch) == false && user.Email.IndexOf(x.EmailMatch, StringComparison.InvariantCultureIgnoreCase) > -1))
            {
                userConfig = userConfigs.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.EmailMatch) == false && user.Email.IndexOf(x.EmailMatch, StringComparison.InvariantCultureIgnoreCase) > -1);
            }
            else if (string.IsNullOrWhiteSpace(user.UserType) == false && userConfigs.Any(x => x.CloudUserType == user.UserType))
            {
                userConfig = userConfigs.FirstOrDefault(x => x.CloudUserType == user.UserType);
            }

            // Reached when nothing matched and the file had no "*" entry, including when it
            // yielded no entries at all.
            if (userConfig == null)
            {
                logger.Debug<BackOfficeUserConfigManager>("A default configuration couldn't be found for {email}, using default config options", user.Email);
                userConfig = userConfigMgr.GetDefaultConfig();
            }

            return userConfig;
        }

    }
}
