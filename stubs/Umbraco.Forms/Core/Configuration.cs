// Stand-in for the host's forms add-on: its configuration.
using System.Configuration;

namespace Umbraco.Forms.Core
{
    /// <summary>
    /// The forms add-on's settings.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// The appSetting that tells whether the definitions (forms, folders, workflows, data sources, prevalue sources)
        /// are kept in the database rather than as files under App_Data/UmbracoForms.
        /// </summary>
        public const string StoreUmbracoFormsInDbKey = "Umbraco.Forms.StoreUmbracoFormsInDb";

        /// <summary>
        /// Gets whether the definitions are kept in the database (the appSetting is "true"); files otherwise.
        /// </summary>
        public static bool StoreUmbracoFormsInDb
            => bool.TryParse(ConfigurationManager.AppSettings[StoreUmbracoFormsInDbKey], out var value) && value;
    }
}
