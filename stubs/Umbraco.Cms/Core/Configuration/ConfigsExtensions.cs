// Stand-in for the host CMS: shortcuts to the host's configurations.
using Umbraco.Core.Configuration;
using Umbraco.Core.Configuration.Grid;
using Umbraco.Core.Configuration.UmbracoSettings;

namespace Umbraco.Core
{
    public static class ConfigsExtensions
    {
        public static IUmbracoSettingsSection Settings(this Configs configs) => configs.GetConfig<IUmbracoSettingsSection>();

        public static IGridConfig Grids(this Configs configs) => configs.GetConfig<IGridConfig>();
    }
}
