/*
 * Declares a read-only setting that pairs a string alias with a RelationMode value.
 */
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Configuration
{
    public interface IRelationTypeSetting
    {
        string Alias { get; }

        RelationMode Mode { get; }
    }
}
