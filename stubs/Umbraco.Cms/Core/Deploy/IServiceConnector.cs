// Stand-in for the host CMS: the connectors that turn entities into artifacts and back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// Connects a service of the host to deploy: gets artifacts for entities, and processes artifacts into entities.
    /// </summary>
    public interface IServiceConnector
    {
        /// <summary>
        /// Gets the artifact of the entity identified by a udi, or null.
        /// </summary>
        IArtifact GetArtifact(Udi udi);

        /// <summary>
        /// Gets the artifact of an entity.
        /// </summary>
        IArtifact GetArtifact(object entity);

        /// <summary>
        /// Starts the processing of an artifact.
        /// </summary>
        ArtifactDeployState ProcessInit(IArtifact art, IDeployContext context);

        /// <summary>
        /// Explodes a range into the udis of the entities it covers.
        /// </summary>
        void Explode(UdiRange range, List<Udi> udis);

        /// <summary>
        /// Gets a named range for a udi and a selector.
        /// </summary>
        NamedUdiRange GetRange(Udi udi, string selector);

        /// <summary>
        /// Gets a named range for an entity type, an entity id (as a string) and a selector.
        /// </summary>
        NamedUdiRange GetRange(string entityType, string sid, string selector);

        /// <summary>
        /// Compares two artifacts, collecting the differences.
        /// </summary>
        bool Compare(IArtifact art1, IArtifact art2, ICollection<Difference> differences = null);
    }

    /// <summary>
    /// A connector that can tell an identifier, other than the udi, that makes an artifact unique.
    /// </summary>
    public interface IUniqueIdentifyingServiceConnector
    {
        string GetUniqueIdentifier(IArtifact artifact);
    }

    /// <summary>
    /// Runs a pass of a deploy state through its connector.
    /// </summary>
    public static class ServiceConnectorProcessExtensions
    {
        private static readonly ConcurrentDictionary<(Type, Type), MethodInfo> ProcessMethods = new ConcurrentDictionary<(Type, Type), MethodInfo>();

        /// <summary>
        /// Processes a pass of a deploy state, through the connector's public
        /// <c>Process(TState state, IDeployContext context, int pass)</c> method for the type of the state.
        /// </summary>
        public static void Process(this IServiceConnector connector, ArtifactDeployState state, IDeployContext context, int pass)
        {
            if (connector == null) throw new ArgumentNullException(nameof(connector));
            if (state == null) throw new ArgumentNullException(nameof(state));

            var method = ProcessMethods.GetOrAdd((connector.GetType(), state.GetType()), key => key.Item1
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "Process" && !m.IsAbstract)
                .Select(m => (Method: m, Parameters: m.GetParameters()))
                .Where(x => x.Parameters.Length == 3
                            && x.Parameters[0].ParameterType.IsAssignableFrom(key.Item2)
                            && x.Parameters[1].ParameterType == typeof(IDeployContext)
                            && x.Parameters[2].ParameterType == typeof(int))
                .Select(x => x.Method)
                .FirstOrDefault());
            if (method == null)
                throw new InvalidOperationException($"Connector {connector.GetType().FullName} cannot process a {state.GetType().FullName}.");

            try
            {
                method.Invoke(connector, new object[] { state, context, pass });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
