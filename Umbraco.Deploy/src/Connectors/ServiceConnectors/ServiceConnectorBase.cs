using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// Provides a base class for the standard entities service connector.
    /// </summary>
    /// <typeparam name="TArtifact">The type of the deploy entity artifact.</typeparam>
    /// <typeparam name="TUdi">The type of the entity UDI.</typeparam>
    /// <typeparam name="TDeploying">The type of the deploy state.</typeparam>
    public abstract class ServiceConnectorBase<TArtifact, TUdi, TDeploying> : ServiceConnectorBase, IServiceConnector, IDiscoverable
        where TArtifact : ArtifactBase<TUdi>
        where TUdi : Udi
        where TDeploying : ArtifactDeployState
    {
        #region IServiceConnector

        // service connectors work with strongly typed artifacts and entities
        // and are wrapped here to fit in the service connectors class
        // which deals with IDeployArtifact / UmbracoEntity
        // could use any type of artifact & entities really

        /// <summary>
        /// Gets the artifact of an entity.
        /// </summary>
        /// <param name="udi">The entity unique identifier.</param>
        /// <returns>The artifact representing the entity.</returns>
        [Obsolete("Inherit from ServiceConnectorBase2<TArtifact, TUdi, TDeploying> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public abstract TArtifact GetArtifact(TUdi udi);

        /// <summary>
        /// Gets the artifact of an entity.
        /// </summary>
        /// <param name="o">The entity.</param>
        /// <returns>The artifact representing the entity.</returns>
        [Obsolete("Inherit from ServiceConnectorBase2<TArtifact, TUdi, TDeploying> and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public abstract TArtifact GetArtifact(object o);

        /// <summary>
        /// Processes an artifact at init.
        /// </summary>
        /// <param name="art">The artifact to process.</param>
        /// <param name="context">The deployment context.</param>
        /// <returns>The deployment state.</returns>
        public abstract TDeploying ProcessInit(TArtifact art, IDeployContext context);

        /// <summary>
        /// Processes a deployment phase.
        /// </summary>
        /// <param name="state">The deployment state.</param>
        /// <param name="context">The deployment context.</param>
        /// <param name="pass">The deployment pass.</param>
        public abstract void Process(TDeploying state, IDeployContext context, int pass);

        /// <summary>
        /// Explodes a range into multiple udis.
        /// </summary>
        /// <param name="range">The range to explode.</param>
        /// <param name="udis">The list of udis to populate.</param>
        public abstract void Explode(UdiRange range, List<Udi> udis);
       
        /// <summary>
        /// Gets a named range.
        /// </summary>
        /// <param name="entityType">The entity type.</param>
        /// <param name="sid">The entity identifier.</param>
        /// <param name="selector">The selector.</param>
        /// <returns>The named range.</returns>
        public abstract NamedUdiRange GetRange(string entityType, string sid, string selector);

        /// <summary>
        /// Gets a named range.
        /// </summary>
        /// <param name="udi">The udi.</param>
        /// <param name="selector">The selector.</param>
        /// <returns>The named range.</returns>
        public abstract NamedUdiRange GetRange(TUdi udi, string selector); // typed udi

        /// <inheritdoc />
        [Obsolete]
        IArtifact IServiceConnector.GetArtifact(Udi udi)
        {
            // this is a public and non-generic method, validate its arguments
            if (udi == null)
                throw new ArgumentNullException(nameof(udi));

            // it is OK to trust the connector/provider => but still, we need to validate the udi
            EnsureType(udi);

            // The cast cannot fail because EnsureType above has already checked the udi is a TUdi.
            return GetArtifact((TUdi)udi);
        }

        /// <inheritdoc />
        [Obsolete]
        IArtifact IServiceConnector.GetArtifact(object o)
        {
            // this is a public and non-generic method, validate its arguments
            if (o == null)
                throw new ArgumentNullException(nameof(o));

            // but then, it is OK to trust the connector => no need to validate the type

            return GetArtifact(o);
        }

        /// <inheritdoc />
        public ArtifactDeployState ProcessInit(IArtifact art, IDeployContext context)
        {
            // Checked here because this non-generic entry point can receive any artifact, and the
            // typed ProcessInit assumes a matching, non-null one.
            if (art == null) throw new ArgumentNullException(nameof(art));
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (!(art is TArtifact tArt)) throw new ArgumentException("Invalid type.", nameof(art));

            return ProcessInit(tArt, context);
        }

        /// <inheritdoc />
        public NamedUdiRange GetRange(Udi udi, string selector)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            if (string.IsNullOrWhiteSpace(selector)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(selector));

            // this is a public and non-generic method, validate its arguments
            EnsureType(udi);

            // The cast is valid after EnsureType; an empty selector is rejected first because no
            // connector accepts one.
            return GetRange((TUdi)udi, selector);
        }

        /// <inheritdoc />
        bool IServiceConnector.Compare(IArtifact art1, IArtifact art2, ICollection<Difference> differences)
        {
            // A null artifact is allowed through so Compare can report that it is missing in that
            // environment; only a wrong non-null type is an error.
            var tart1 = art1 as TArtifact;
            var tart2 = art2 as TArtifact;
            if (art1 != null && !(art1 is TArtifact)) throw new ArgumentException("Not a " + typeof (TArtifact), nameof (art1));
            if (art2 != null && !(art2 is TArtifact)) throw new ArgumentException("Not a " + typeof (TArtifact), nameof (art2));

            return Compare(tart1, tart2, differences);
        }

        /// <summary>
        /// Compares two artifacts for equality.
        /// </summary>
        /// <param name="art1">The first artifact.</param>
        /// <param name="art2">The second artifact.</param>
        /// <param name="differences">A collection for collecting differences.</param>
        /// <returns><c>true</c> when the two artifacts are equal.</returns>
        /// <remarks>
        /// <para>The comparison is based on the artifact checksums.</para>
        /// <para>The method can either return a boolean value indicating whether the two artifacts are equal,
        /// or populate the <paramref name="differences"/> parameter with messages indicating the nature of
        /// the differences. In the latter case, it should not rely on the boolean output value.</para>
        /// </remarks>
        public virtual bool Compare(TArtifact art1, TArtifact art2, ICollection<Difference> differences = null)
        {
            // A missing artifact on either side counts as different, and the message names the
            // side that is missing.
            if (art1 == null || art2 == null)
            {
                // entity does not exist or is not a valid entity - fail
                differences?.Add(new Difference("Entity does not exist in " + (art1 == null ? "source" : "target") + " environment."));
                return false;
            }

            // Equality rests on the checksum alone; field-by-field comparison is never made.
            var checksumEqual = art1.Checksum == art2.Checksum;

            if (checksumEqual || differences == null)
                return checksumEqual;

            // if they are different, try to make it pretty
            differences.Add(new Difference("Checksums differ."));

            // Checksum json can only be shown when both artifacts derive from DeployArtifactBase
            // and carry it; otherwise only the generic message is given.
            if (art1 is DeployArtifactBase<TUdi> arti1 &&
                art2 is DeployArtifactBase<TUdi> arti2 &&
                !string.IsNullOrWhiteSpace(arti1.ChecksumJson) &&
                !string.IsNullOrWhiteSpace(arti2.ChecksumJson))
            {
                differences.Add(new Difference("Source checksum json: " + arti1.ChecksumJson));
                differences.Add(new Difference("Target checksum json: " + arti2.ChecksumJson));
            }

            return false;
        }

        #endregion


        /// <summary>
        /// Passes must be in ascending order. The pass after the given one is returned, or -1 after
        /// the last; e.g. passes {0, 2, 4} give 2 for 0 and -1 for 4.
        /// </summary>
        protected static int GetNextPass(int[] passes, int pass)
        {
            for (var i = 0; i < passes.Length; i++)
            {
                // Reaching an entry larger than the pass means the pass was skipped over and is
                // not in the list.
                if (pass < passes[i])
                    throw new IndexOutOfRangeException($"Invalid pass {pass}.");
                if (pass == passes[i])
                    return i == passes.Length - 1 ? -1 : passes[i + 1];
            }

            // Thrown when the pass is larger than every listed pass.
            throw new InvalidOperationException($"panic: Invalid pass {pass}.");
        }

        #region Utilities

        // usually the udi is ensured by the environment/fitter but connectors can also
        // be used directly eg in tests so we will check again
        protected void EnsureType(Udi udi)
        {
            if (udi == null)
                throw new ArgumentNullException(nameof(udi));

            if (!(udi is TUdi typedUdi))
                throw new InvalidEntityTypeException($"Unexpected {udi.GetType().Name} Udi.");

            EnsureType(typedUdi);
        }

        protected void EnsureType(TUdi udi)
        {
            if (udi == null)
                throw new ArgumentNullException(nameof(udi));

            // Compares against the entity types taken from the UdiDefinition attributes on the
            // concrete class.
            udi.EnsureType(ValidEntityTypes);
        }

        /// <summary>
        /// Selector matching is exact and case-sensitive, so null or an unlisted selector throws.
        /// </summary>
        protected static void EnsureSelector(string selector, params string[] validSelectors)
        {
            if (!validSelectors.Contains(selector))
                throw new NotSupportedException($"Unexpected selector \"{selector}\".");
        }

        protected static void EnsureSelector(Udi udi, string selector, params string[] validSelectors)
        {
            if (!validSelectors.Contains(selector))
                throw new NotSupportedException($"Unexpected selector \"{selector}\" for Udi \"{udi}\".");
        }

        protected static void EnsureSelector(UdiRange range, params string[] validSelectors)
        {
            EnsureSelector(range.Udi, range.Selector, validSelectors);
        }

        #endregion
    }

    /// <summary>
    /// Provides a base class for the standard entities service connector.
    /// </summary>
    /// <typeparam name="TArtifact">The type of the deploy entity artifact.</typeparam>
    /// <typeparam name="TUdi">The type of the entity UDI.</typeparam>
    /// <typeparam name="TDeploying">The type of the deploy state.</typeparam>
    public abstract class ServiceConnectorBase2<TArtifact, TUdi, TDeploying> : ServiceConnectorBase<TArtifact, TUdi, TDeploying>, IServiceConnector2
        where TArtifact : ArtifactBase<TUdi>
        where TUdi : Udi
        where TDeploying : ArtifactDeployState
    {
        /// <inheritdoc />
        public abstract TArtifact GetArtifact(TUdi udi, IContextCache contextCache);

        /// <inheritdoc />
        public abstract TArtifact GetArtifact(object entity, IContextCache contextCache);

        // implement now, seal and suppress warnings
#pragma warning disable CS0672 // Member overrides obsolete member
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override TArtifact GetArtifact(TUdi udi) => GetArtifact(udi, PassThroughCache.Instance);
#pragma warning restore CS0672 // Member overrides obsolete member

        /// <summary>
        /// Reached only through the interface; the udi is validated so the cast to TUdi cannot
        /// fail.
        /// </summary>
        IArtifact IServiceConnector2.GetArtifact(Udi udi, IContextCache contextCache)
        {
            // this is a public and non-generic method, validate its arguments
            if (udi == null)
                throw new ArgumentNullException(nameof(udi));

            // it is OK to trust the connector/provider => but still, we need to validate the udi
            EnsureType(udi);

            // The context cache is passed unchanged to the derived implementation.
            return GetArtifact((TUdi)udi, contextCache);
        }

        // implement now, seal and suppress warnings
#pragma warning disable CS0672 // Member overrides obsolete member
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override TArtifact GetArtifact(object entity) => GetArtifact(entity, PassThroughCache.Instance);
#pragma warning restore CS0672 // Member overrides obsolete member

        /// <summary>
        /// A null entity is rejected here; its type is left for the derived GetArtifact to check.
        /// </summary>
        IArtifact IServiceConnector2.GetArtifact(object entity, IContextCache contextCache)
        {
            // this is a public and non-generic method, validate its arguments
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            // but then, it is OK to trust the connector => no need to validate the type

            return GetArtifact(entity, contextCache);
        }
    }

    /// <summary>
    /// Non-generic base so the entity-type cache is shared by all generic connector types.
    /// </summary>
    public abstract class ServiceConnectorBase
    {
        protected ServiceConnectorBase() { }

        /// <summary>
        /// Keyed by concrete connector type, so the attribute reflection runs once per connector
        /// class.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, string[]> ValidEntityTypesCache = new ConcurrentDictionary<Type, string[]>();

        /// <summary>
        /// Attributes are read from the concrete class only, not inherited ones, so each connector
        /// must declare its own UdiDefinition.
        /// </summary>
        protected string[] ValidEntityTypes => ValidEntityTypesCache.GetOrAdd(GetType(), type => type.GetCustomAttributes<UdiDefinitionAttribute>(false)
            .Select(x => x.EntityType).ToArray());
    }
}
