namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Describes the environment that this site runs as.
    /// </summary>
    public interface ICurrentEnvironmentInfo : IEnvironmentInfo
    {
    }
}
