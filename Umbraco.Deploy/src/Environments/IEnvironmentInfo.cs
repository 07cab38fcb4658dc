using System;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Gets information about an Umbraco environment.
    /// </summary>
    public interface IEnvironmentInfo
    {
        /// <summary>
        /// Gets the identifier of the environment.
        /// </summary>
        string Id { get; }
        /// <summary>
        /// Whether the environment runs hosted, as opposed to IsRunningLocal.
        /// </summary>
        bool IsRunningHosted { get; }

        /// <summary>
        /// Gets a value indicating whether the environment is running locally.
        /// </summary>
        /// <remarks>
        /// <para>Eg the actual use is running in a development cockpit, and the environment is running locally.</para>
        /// </remarks>
        bool IsRunningLocal { get; }

        /// <summary>
        /// Gets the name of the environment.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the type of the environment.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Gets the uri of the environment.
        /// </summary>
        Uri Uri { get; }

        /// <summary>
        /// Sets the uri of the environment.
        /// </summary>
        void SetUri(Uri uri);
    }
}
