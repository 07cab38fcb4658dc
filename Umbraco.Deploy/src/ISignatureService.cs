/*
 * Declares how signatures are stored from artifact signatures or entities, singly or in batches,
 * and cleared all at once, per Udi or per entity. It also covers registering named event handlers,
 * booting, suspending and resuming database use, handling event batches, and listing source
 * dependencies for schema mismatch details.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Events;
using Umbraco.Core.Models.Entities;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Manages deployment signatures.
    /// </summary>
    public interface ISignatureService
    {
        void SetSignature(IArtifactSignature signature);
        void SetSignatures(IEnumerable<IArtifactSignature> signatures);

        void SetSignature(IEntity entity);
        void SetSignatures(IEnumerable<IEntity> entities);

        void ClearSignatures();
        void ClearSignature(Udi udi);
        void ClearSignatures(IEnumerable<Udi> udis);
        void ClearSignatures(IEnumerable<IEntity> entities);

        /// <summary>
        /// The handler receives this service and the event arguments; TSender only fixes the sender
        /// type of the event.
        /// </summary>
        void RegisterHandler<TSender, TArgs>(string name, Action<ISignatureService, TArgs> handler);
        void Boot();
        void SuspendDatabase();
        void ResumeDatabase();
        void HandleEvents(IEnumerable<IEventDefinition> events);
        IEnumerable<string> GetSourceDependencies(IList<SchemaMismatchException.MismatchDetails> targets, IEnumerable<Udi> sourceUdis);
    }
}
