namespace Umbraco.Deploy.Configuration.UI
{
    /// <summary>
    /// Configuration provider for additional clientside configuration
    /// Allows for generic, non hard coded configuration to be passed to the CMS UI
    /// </summary>
    public interface IClientConfigurationInfoFactory
    {
        /// <summary>
        /// Gets the configuration info.
        /// </summary>
        /// <remarks>
        /// <para>Returns untyped and bypasses the casting associated with the typed factory.</para>
        /// </remarks>
        object GetConfigurationInfo();
    }

    /// <summary>
    /// Configuration provider for additional clientside configuration
    /// </summary>
    /// <typeparam name="T">Type of configuration info object</typeparam>
    /// <remarks>
    /// Allows for generic, non hard coded configuration to be passed to the CMS UI
    /// </remarks>
    public interface IClientConfigurationInfoFactory<T> : IClientConfigurationInfoFactory
        where T : ClientConfigurationInfo
    {
        /// <summary>
        /// Gets the configuration info.
        /// </summary>
        new T GetConfigurationInfo();
    }
}
