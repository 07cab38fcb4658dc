/*
 * Read-only configuration entries: relation type aliases with a RelationMode, value connector
 * aliases with a type name, and excluded entity types.
 */
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    public interface IRelationTypeSetting
    {
        string Alias { get; }
        RelationMode Mode { get; }
    }

    public interface IValueConnectorSetting
    {
        string Alias { get; }
        string TypeName { get; }
    }

    public interface IExcludedEntityTypeSetting
    {
        string Type { get; }
    }
}
