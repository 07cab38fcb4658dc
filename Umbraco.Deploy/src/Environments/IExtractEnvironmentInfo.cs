namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Extracts an environment.
    /// </summary>
    /// <remarks>
    /// <para>On some hosting environments (eg Azure) the local umbraco instance runs behind a load
    /// balancer, which means that while we could detect that the local instance is <c>http://instance0</c>,
    /// we don't know that the actual connection is coming from <c>https://www.example.com</c>.</para>
    /// <para>This interface allows resolving the actual environment.</para>
    /// </remarks>
    public interface IExtractEnvironmentInfo
    {
        /// <summary>
        /// Resolves the environment.
        /// </summary>
        IEnvironmentInfo ResolveEnvironmentInfo(string url);
    }
}
