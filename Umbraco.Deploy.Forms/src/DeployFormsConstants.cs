/*
 * String constants shared across Deploy Forms code: a folder node id prefix, aliases for the
 * remote trees of forms, data sources and prevalue sources, and a form-folder UDI entity type.
 */
namespace Umbraco.Deploy.Forms
{
    public static class DeployFormsConstants
    {
        public static class NodeIdPrefixes
        {
            public const string Folder = "folder-";
        }

        public static class RemoteTreeAliases
        {
            public const string Forms = "externalForms";
            public const string DataSources = "externalDataSources";
            public const string PreValueSources = "externalPreValueSources";
        }

        public static class UdiEntityType
        {
            public const string FormsFolder = "forms-folder";
        }
    }
}
