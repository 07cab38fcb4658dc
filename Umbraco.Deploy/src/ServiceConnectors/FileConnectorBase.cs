using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;

namespace Umbraco.Deploy.ServiceConnectors
{
    // this connector takes care of file services, that do not have to deal with
    // tricky things such as parents, children, etc - they are just
    // stored as content. It is basically a very simple connector that does not
    // have to take care of dependency trackers, etc.

    // it obtains the file streams from context.FileSource.GetFileStream()

    /// <summary>
    /// Provides a base class for deploy service connectors that deploy files that are not Umbraco Core entities.
    /// </summary>
    public abstract class FileConnectorBase : ServiceConnectorBase<FileArtifact, StringUdi, ArtifactDeployState<FileArtifact, object>>
    {
        private const int Pass = 0; // customize - single pass number

        protected IFileTypeCollection FileTypes { get; }

        protected FileConnectorBase(IFileTypeCollection fileTypes)
        {
            FileTypes = fileTypes ?? throw new ArgumentNullException(nameof(fileTypes));
        }

        /// <summary>
        /// Gets a content stream for a file identified by its UDI.
        /// </summary>
        /// <param name="udi">The UDI of the file.</param>
        /// <returns>The content stream of the file identified by the specified <paramref name="udi"/>.</returns>
        /// <exception cref="InvalidOperationException">The entity has not been found.</exception>
        protected abstract Stream GetContentStream(StringUdi udi);

        /// <summary>
        /// Sets a content stream for a file identified by its UDI.
        /// </summary>
        /// <param name="udi">The UDI of the file.</param>
        /// <param name="stream">A content stream for the file identified by the specified <paramref name="udi"/>.</param>
        /// <exception cref="InvalidOperationException">The entity could not be saved.</exception>
        protected abstract void SetContentStream(StringUdi udi, Stream stream);

        protected string GetChecksum(Stream content)
        {
            return ChecksumProvider.Checksum(content);
        }

        /// <inheritdoc />
        public override FileArtifact GetArtifact(object o)
        {
            // A null object gives a null artifact, not an exception.
            if (o == null) return null;
            var entity = o as IEntity;
            if (entity == null) throw new NotSupportedException("Object is not an IEntity.");
            if (!(entity.GetUdi() is StringUdi udi)) throw new NotSupportedException("Udi is not a StringUdi.");
            return GetArtifact(udi);
        }

        /// <inheritdoc />
        public override ArtifactDeployState<FileArtifact, object> ProcessInit(FileArtifact art, IDeployContext context)
        {
            // if deployment is limited to structure, then ignore files
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.Ignore
                || context.FileSource is NullFileSource)
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, nextPass: -1);

            // else obtain files one by one, using GetFileStream
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.OneByOne)
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, nextPass: Pass);

            // else group artifacts
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOneByOne
                || DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOptimized)
            {
                // the first artifact gets the pass, which then processes the whole group
                var index = true;
                // The list is shared through the deploy context under a fixed key. The first file
                // artifact creates it and takes the pass, and every later artifact only adds
                // itself with no pass of its own.
                var arts = context.Item<List<FileArtifact>>("FileConnector.Files");
                if (arts == null)
                {
                    context.Items["FileConnector.Files"] = arts = new List<FileArtifact>();
                    index = false;
                }

                arts.Add(art);
                // Here index is false for the creator of the list, so only that artifact gets
                // Pass. A single Process call then handles the whole group.
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, nextPass: index ? -1 : Pass);
            }

            // else EnsureExists
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.EnsureExists)
            {
                // In EnsureExists mode the target file is only checked for presence and never
                // written; a missing file fails the deploy.
                using (var stream = GetContentStream(art.Udi))
                {
                    var ok = stream != null;
                    if (!ok) throw new FileNotFoundException($"Required {art.Udi.EntityType} file not found: \"{art.Udi.Id}\"");
                }

                // stop here
                return ArtifactDeployState.Create<FileArtifact, object>(art, null, this, nextPass: -1);
            }

            throw new NotSupportedException($"Unsupported FileConnectorGetMode: {DeployConstants.FileConnectorGetMode}");
        }


        /// <inheritdoc />
        public override void Process(ArtifactDeployState<FileArtifact, object> state, IDeployContext context, int pass)
        {
            // Every file artifact is scheduled on the single pass 0, so any other pass number is
            // rejected.
            if (pass != Pass)
                throw new ArgumentOutOfRangeException(nameof(pass));

            // Files never need a second pass, so deployment of this artifact ends after this call.
            state.NextPass = -1;

            // else obtain files one by one, using GetFileStream
            if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOneByOne)
            {
                ProcessOneByOne(state, context, pass);
            }
            else if (DeployConstants.FileConnectorGetMode == DeployConstants.FilesGetMode.GroupedOptimized)
            {
                ProcessOptimized(state, context, pass);
            }
            else
            {
                ProcessFile(context, state.Artifact.Udi);
            }
        }

        private void ProcessOneByOne(ArtifactDeployState<FileArtifact, object> state, IDeployContext context, int pass)
        {
            // process artifacts one by one
            var arts = context.Item<List<FileArtifact>>("FileConnector.Files");

            foreach (var art in arts)
            {
                // ReSharper disable once InvertIf
                if (((DeployContext)context).CancellationToken.IsCancellationRequested) return;
                ProcessFile(context, art.Udi);
            }
        }

        private void ProcessOptimized(ArtifactDeployState<FileArtifact, object> state, IDeployContext context, int pass)
        {
            var arts = context.Item<List<FileArtifact>>("FileConnector.Files");

            // process GetFilesAsync tupples:
            context.FileSource.GetFilesAsync(arts.Select(x => x.Udi), FileTypes, ((DeployContext)context).CancellationToken).Wait();
        }

        private void ProcessFile(IDeployContext context, StringUdi udi)
        {
            using (var stream = context.FileSource.GetFileStream(udi))
            {
                // don't overwrite if the file is not there (cannot remove)
                if (stream == null)
                {
                    return;
                }

                // just write the stream
                SetContentStream(udi, stream);
            }
        }
    }
}
