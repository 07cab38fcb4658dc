using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Persistence
{
    /// <summary>
    /// Represents the signature cache repository.
    /// </summary>
    public interface ISignatureRepository
    {
        /// <summary>
        /// Deletes signatures.
        /// </summary>
        /// <remarks>
        /// <para>Deletes all signatures.</para>
        /// </remarks>
        void DeleteSignatures();

        /// <summary>
        /// Deletes the signature of an entity.
        /// </summary>
        /// <param name="udi">The UDI of the entity.</param>
        /// <remarks>
        /// <para>Does nothing if the entity does not have a signature.</para>
        /// </remarks>
        void DeleteSignature(Udi udi);

        /// <summary>
        /// Deletes the signature of a set of entities.
        /// </summary>
        /// <param name="udis">The UDI of the entities.</param>
        /// <remarks>
        /// <para>Does nothing if an entity does not have a signature.</para>
        /// </remarks>
        void DeleteSignatures(IEnumerable<Udi> udis);

        /// <summary>
        /// Gets the signature for a specific entity.
        /// </summary>
        /// <param name="udi">The UDI of the entity.</param>
        /// <returns>The signature for the entity if found, otherwise <c>null</c>.</returns>
        IArtifactSignature GetSignature(Udi udi);

        /// <summary>
        /// Gets the signatures for a set of entities.
        /// </summary>
        IEnumerable<IArtifactSignature> GetSignatures(IEnumerable<Udi> udis);

        /// <summary>
        /// Sets the signature for an entity.
        /// </summary>
        /// <param name="signature">The signature.</param>
        void SetSignature(IArtifactSignature signature);

        /// <summary>
        /// Sets the signature for a set of entities.
        /// </summary>
        /// <param name="signatures">The signatures.</param>
        void SetSignatures(IEnumerable<IArtifactSignature> signatures);

        /// <summary>
        /// Paired with ResumeDatabase; each suspend call should be followed by a resume.
        /// </summary>
        void SuspendDatabase();
        /// <summary>
        /// Ends a previous SuspendDatabase call.
        /// </summary>
        void ResumeDatabase();

        /// <summary>
        /// Result is keyed by Udi, and each value lists related Udis; the direction of that
        /// relation depends on the implementation.
        /// </summary>
        IDictionary<Udi, IList<Udi>> GetSourceDependencies(IEnumerable<Udi> targets, IEnumerable<Udi> sourceUdis);
    }
}
