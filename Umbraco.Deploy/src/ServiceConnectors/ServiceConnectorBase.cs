using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using umbraco.interfaces;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Artifacts;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Provides a minimal base implementation of <see cref="IServiceConnector"/> as to encapsulate
    /// code that can be used more generically.
    /// </summary>
    public abstract class ServiceConnectorBase
    {
        /// <summary>
        /// Shared by all connector instances and keyed by concrete type, so each connector's
        /// attributes are read by reflection only once.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, string[]> ValidEntityTypesCache = new ConcurrentDictionary<Type, string[]>();

        /// <summary>
        /// Gets the valid entity types of this connector.
        /// </summary>
        protected string[] ValidEntityTypes => ValidEntityTypesCache.GetOrAdd(GetType(), type => type.GetCustomAttributes<UdiDefinitionAttribute>(false).Select(x => x.EntityType).ToArray());
    }


    /// <summary>
    /// Provides a base implementation for <see cref="IServiceConnector"/>.
    /// </summary>
    /// <typeparam name="TArtifact">The artifact type.</typeparam>
    /// <typeparam name="TUdi">The object type.</typeparam>
    /// <typeparam name="TDeploying">The deploying state type.</typeparam>
    public abstract partial class ServiceConnectorBase<TArtifact, TUdi, TDeploying> : ServiceConnectorBase, IServiceConnector, IDiscoverable
        where TUdi : Udi
        where TArtifact : ArtifactBase<TUdi>
        where TDeploying : ArtifactDeployState
    {
        /// <inheritdoc />
        public abstract TArtifact GetArtifact(TUdi udi);

        /// <inheritdoc />
        public abstract TArtifact GetArtifact(object o);

        /// <inheritdoc />
        public abstract TDeploying ProcessInit(TArtifact art, IDeployContext context);

        /// <inheritdoc />
        public abstract void Process(TDeploying state, IDeployContext context, int pass);

        /// <inheritdoc />
        public abstract void Explode(UdiRange range, List<Udi> udis);

        /// <inheritdoc />
        public abstract NamedUdiRange GetRange(string entityType, string sid, string selector);

        /// <inheritdoc />
        public abstract NamedUdiRange GetRange(TUdi udi, string selector);

        #region Explicit IService implementation

        /// <inheritdoc />
        IArtifact IServiceConnector.GetArtifact(Udi udi)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            // Checks the entity type before the cast, so a udi of the wrong kind fails with a
            // descriptive error rather than with an invalid cast.
            EnsureType(udi);
            return GetArtifact((TUdi)udi);
        }

        /// <inheritdoc />
        IArtifact IServiceConnector.GetArtifact(object o)
        {
            if (o == null) throw new ArgumentNullException(nameof(o));
            return GetArtifact(o);
        }

        /// <inheritdoc />
        public ArtifactDeployState ProcessInit(IArtifact art, IDeployContext context)
        {
            if (art == null) throw new ArgumentNullException(nameof(art));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // no need to check udi, because the connector knows what it's doing already
            if (!(art is TArtifact a))
                throw new ArgumentException("Invalid type.", nameof(art));

            return ProcessInit(a, context);
        }

        /// <inheritdoc />
        public NamedUdiRange GetRange(Udi udi, string selector)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            if (string.IsNullOrWhiteSpace(selector))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(selector));

            EnsureType(udi);
            return GetRange((TUdi) udi, selector);
        }

        bool IServiceConnector.Compare(IArtifact art1, IArtifact art2, ICollection<Difference> differences)
        {
            var a1 = art1 as TArtifact;
            var a2 = art2 as TArtifact;
            // A null artifact is allowed through so Compare can report that it is missing, but a
            // non-null artifact of the wrong type is an error.
            if (art1 != null && a1 == null) throw new ArgumentException("Not a " + typeof(TArtifact), nameof(art1));
            if (art2 != null && a2 == null) throw new ArgumentException("Not a " + typeof(TArtifact), nameof(art2));
            return Compare(a1, a2, differences);
        }

        /// <inheritdoc />
        public virtual bool Compare(TArtifact art1, TArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                differences?.Add(new Difference($"Entity does not exist in {(art1 == null ? "source" : "target")} environment."));
                return false;
            }

            var checksEqual = art1.Checksum == art2.Checksum;
            if (checksEqual || differences == null) return checksEqual;

            differences.Add(new Difference("Checksums differ."));
            // Json is reported only when both sides have it. Artifacts that are not
            // DeployArtifactBase only get the generic entry.
            if (!string.IsNullOrWhiteSpace((art1 as DeployArtifactBase<TUdi>)?.ChecksumJson) &&
                !string.IsNullOrWhiteSpace((art2 as DeployArtifactBase<TUdi>)?.ChecksumJson))
            {
                differences.Add(new Difference("Source checksum json: " + ((DeployArtifactBase<TUdi>) art1).ChecksumJson));
                differences.Add(new Difference("Target checksum json: " + ((DeployArtifactBase<TUdi>) art2).ChecksumJson));
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Gets the next pass.
        /// </summary>
        /// <param name="passes">All the passes.</param>
        /// <param name="pass">The last archived pass.</param>
        /// <returns>The next pass, or -1.</returns>
        protected static int GetNextPass(int[] passes, int pass)
        {
            // The passes must be in ascending order: a value larger than pass before a match means
            // pass is not in the list. For example, with passes {2,4}, pass 2 gives 4, pass 4
            // gives -1, and pass 3 throws at 4.
            for (var i = 0; i < passes.Length; i++)
            {
                // note: pass cannot be 0 whatever passes is - throws if pass is not a pass
                if (pass < passes[i]) throw new IndexOutOfRangeException($"Invalid pass {pass}.");
                if (pass != passes[i]) continue;
                // -1 signals that the last pass has been done.
                return i == passes.Length - 1 ? -1 : passes[i + 1];
            }
            // Reached only if pass exceeds every entry, or if passes is empty.
            throw new InvalidOperationException($"panic: Invalid pass {pass}.");
        }

        /// <summary>
        /// Ensures that an Udi is valid and of the expected "entity type", or throws.
        /// </summary>
        /// <param name="udi">The Udi.</param>
        /// <remarks>
        /// <para>If the udi is a string-udi, it must be an absolute udi. If it is a guid-udi, it is cast into
        /// a GuidUdi instance.</para>
        /// <para>It must be a string or a guid udi, in any case.</para>
        /// </remarks>
        protected void EnsureType(TUdi udi)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            // An udi is valid only if its entity type appears in this connector's UdiDefinition
            // attributes.
            udi.EnsureType(ValidEntityTypes);
        }

        /// <summary>
        /// Ensures that a selector is one of the valid selectors, or throws.
        /// </summary>
        protected static void EnsureSelector(string selector, params string[] validSelectors)
        {
            // The comparison is ordinal and case-sensitive, and a null selector is never valid.
            if (validSelectors.Contains(selector) == false)
                throw new NotSupportedException($"Unexpected selector \"{selector}\".");
        }

        /// <summary>
        /// Ensures that a selector is one of the valid selectors, or throws.
        /// </summary>
        protected static void EnsureSelector(Udi udi, string selector, params string[] validSelectors)
        {
            if (validSelectors.Contains(selector) == false)
                throw new NotSupportedException($"Unexpected selector \"{selector}\" for Udi \"{udi}\".");
        }

        /// <summary>
        /// Ensures that a range selector is one of the valid selectors, or throws.
        /// </summary>
        protected static void EnsureSelector(UdiRange range, params string[] validSelectors)
        {
            EnsureSelector(range.Udi, range.Selector, validSelectors);
        }
    }
}
