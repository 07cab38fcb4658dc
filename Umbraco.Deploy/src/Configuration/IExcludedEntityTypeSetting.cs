/*
 * Declares a read-only setting that carries a single string Type value.
 */
namespace Umbraco.Deploy.Configuration
{
    public interface IExcludedEntityTypeSetting
    {
        string Type { get; }
    }
}
