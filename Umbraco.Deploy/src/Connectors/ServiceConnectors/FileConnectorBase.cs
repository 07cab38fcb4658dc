using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Files;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// Provides a base class to files service connectors.
    /// </summary>
    public abstract class FileConnectorBase : ServiceConnectorBase<FileArtifact, StringUdi, ArtifactDeployState<FileArtifact, object>>
    {
        /// <summary>
        /// Pass value scheduled by ProcessInit; Process accepts only this pass and rejects any
        /// other with ArgumentOutOfRangeException.
        /// </summary>
        private const int Pass = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileConnectorBase"/> class.
        /// </summary>
        /// <param name="fileTypes">File types.</param>
        protected FileConnectorBase(IFileTypeCollection fileTypes)
        {
            FileTypes = fileTypes ?? throw new ArgumentNullException(nameof(fileTypes));
        }

        /// <summary>
        /// Gets the file types.
        /// </summary>
        protected IFileTypeCollection FileTypes { get; }

        /// <summary>
        /// Gets the checksum of a stream.
        /// </summary>
        /// <param name="content">The stream.</param>
        /// <returns>The checksum of the stream, or null if the stream is null.</returns>
        protected string GetChecksum(Stream content)
        {
            return ChecksumProvider.Checksum(content);
        }

        /// <summary>
        /// Gets the content stream corresponding to a udi.
        /// </summary>
        /// <param name="udi">The udi.</param>
        /// <returns>The content stream.</returns>
        protected abstract Stream GetContentStream(StringUdi udi);

        /// <summary>
        /// Sets the content stream corresponding to a udi.
        /// </summary>
        /// <param name="udi">The udi.</param>
        /// <param name="stream">The content stream.</param>
        protected abstract void SetContentStream(StringUdi udi, Stream stream);

        /// <inheritdoc />
        [Obsolete("Inherit from FileConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public override FileArtifact GetArtifact(object entity)
        {
            if (entity == null) return null;
            if (!(entity is Umbraco.Core.Models.Entities.IEntity e))
                throw new NotSupportedException("Object is not an IEntity.");
            if (!(e.GetUdi() is StringUdi udi))
                throw new NotSupportedException("Udi is not a StringUdi.");
            return GetArtifact(udi);
        }

        #region ProcessInit

        /// <inheritdoc />
        public override ArtifactDeployState<FileArtifact, object> ProcessInit(FileArtifact art, IDeployContext context)
        {
            // With Ignore mode or a NullFileSource nothing is fetched: next pass -1 means Process
            // is never called for this artifact.
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.Ignore || context.FileSource is NullFileSource)
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, -1);

            // One-by-one: every artifact gets its own pass 0, and Process fetches just that file.
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.StandardOneByOne)
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, Pass);

            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOneByOne
                || DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOptimized)
            {
                // can the connector do files in batch? schedule a 1st pass for 1st instance only
                // accumulate files, next passes will deploy

                // capture, and initialize if missing. this is needed when resuming after media zips have been applied.
                var files = context.Item<List<FileArtifact>>("FileConnector.Files");
                // Only the artifact that creates the shared list is scheduled for pass 0; later
                // ones are only appended, so the whole group is fetched once, by that first
                // artifact's Process call.
                bool first;
                if (files == null)
                {
                    // The list lives in context.Items, so it persists across artifacts of the same
                    // deploy and is reused (not reset) when resuming.
                    context.Items["FileConnector.Files"] = files = new List<FileArtifact>();
                    first = true;
                }
                else
                {
                    first = false;
                }

                // Added even for the first artifact, so the list holds every file, including the
                // one that runs the group.
                files.Add(art);

                // First gets 0 (runs Process), the rest get -1 (never processed themselves).
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, first ? Pass : -1);
            }

            // Only checks that the file exists locally; nothing is copied from the source and no
            // pass is scheduled.
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.EnsureExists)
            {
                // no need to create an entity - but ensure it exists
                using (var stream = GetContentStream(art.Udi))
                {
                    // Missing local file fails the whole init rather than being skipped.
                    if (stream == null) throw new FileNotFoundException("Required " + art.Udi.EntityType + " file not found: \"" + art.Udi.Id + "\"");
                }

                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, -1);
            }

            // Any mode not handled above is rejected here.
            throw new NotSupportedException($"Unsupported {nameof(DeployConstants.FileConnectorGetMode)}: {DeployConstants.FileConnectorGetMode}");
        }

        #endregion

        #region Process

        /// <inheritdoc />
        /// <remarks>
        /// This service connector party does not create nor save anything, so has no need for
        /// a 2nd pass. What we need is a container through which we can pass information that
        /// can be collected during the 1st pass.
        /// </remarks>
        public override void Process(ArtifactDeployState<FileArtifact, object> state, IDeployContext context, int pass)
        {
            // Only pass 0 is ever scheduled by ProcessInit, so any other pass is a caller error.
            if (pass != Pass) throw new ArgumentOutOfRangeException(nameof(pass));
            // Set first so the artifact finishes after this call even if fetching throws or is
            // cancelled.
            state.NextPass = -1;

            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOneByOne)
            {
                ProcessOneByOne(state, context, pass);
                return;
            }

            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOptimized)
            {
                ProcessOptimized(state, context, pass);
                return;
            }

            // StandardOneByOne lands here: fetch just this artifact's file.
            ProcessFile(context, state.Artifact.Udi);
        }

        private void ProcessOneByOne(ArtifactDeployState<FileArtifact, object> state, IDeployContext context, int pass)
        {
            // no need to test for 2nd pass, since we've set the state to be the
            // last pass for us (ie in 1st pass we would not get called at all)
            // so in 1st pass we would do nothing anyway

            // no need to test for anything else than group mode, since we would not be initializing that, anyway

            // no need to test for entity null, since we cannot have been initializing it in the first place (see above)

            // get the files
            var files = context.Item<List<FileArtifact>>("FileConnector.Files");

            // and ensure they all exist
            // get them one at a time
            foreach (var file in files)
            {
                // Cancellation stops between files; files already written stay written and the
                // rest are skipped silently.
                if (((DeployContext)context).CancellationToken.IsCancellationRequested) return;
                ProcessFile(context, file.Udi);
            }
        }

        private void ProcessOptimized(ArtifactDeployState<FileArtifact, object> state, IDeployContext context, int pass)
        {
            // no need to test for 2nd pass, since we've set the state to be the
            // last pass for us (ie in 1st pass we would not get called at all)
            // so in 1st pass we would do nothing anyway

            // no need to test for anything else than group mode, since we would not be initializing that, anyway

            // no need to test for entity null, since we cannot have been initializing it in the first place (see above)

            // get the files
            var files = context.Item<List<FileArtifact>>("FileConnector.Files");

            // and ensure they all exist
            // optimized in that case
            context.FileSource.GetFilesAsync(files.Select(x => x.Udi), FileTypes, ((DeployContext)context).CancellationToken).Wait();
        }

        private void ProcessFile(IDeployContext context, StringUdi udi)
        {
            using (var stream = context.FileSource.GetFileStream(udi))
            {
                // A file absent from the source is skipped, leaving the target's copy unchanged.
                if (stream == null) return;
                // Stream is disposed after SetContentStream returns, so implementations must
                // finish reading it inside that call.
                SetContentStream(udi, stream);
            }
        }

        #endregion
    }
}
