// Stand-in for the host CMS: static access to the runtime's factory and its main services.
using System;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// The factory of the running runtime, and the services most often asked of it.
    /// </summary>
    public static class Current
    {
        private static IFactory _factory;

        /// <summary>
        /// The factory; set by the runtime once the container is built.
        /// </summary>
        public static IFactory Factory
        {
            get => _factory ?? throw new InvalidOperationException("No factory has been set: the runtime has not been composed.");
            set => _factory = value;
        }

        /// <summary>
        /// Gets whether the factory has been set.
        /// </summary>
        public static bool HasFactory => _factory != null;

        /// <summary>
        /// The configurations; set by the runtime before composing.
        /// </summary>
        public static Configs Configs { get; set; }

        public static ILogger Logger => Factory.GetInstance<ILogger>();

        public static ServiceContext Services => Factory.GetInstance<ServiceContext>();

        public static IRuntimeState RuntimeState => Factory.GetInstance<IRuntimeState>();
    }
}
