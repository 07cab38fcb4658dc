/*
 * Declares a read-only setting that pairs a string alias with a type name string.
 */
namespace Umbraco.Deploy.Configuration
{
    public interface IValueConnectorSetting
    {
        string Alias { get; }

        string TypeName { get; }
    }
}
