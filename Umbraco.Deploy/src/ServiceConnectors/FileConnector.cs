/*
 * Handles file-backed entity types identified by string UDIs. Reads, writes and checksum streams
 * go to the handler that FileTypes returns for each UDI's entity type. Artifacts carry only a
 * checksum of the file content. Explode accepts only the this selector. GetRange resolves only
 * template-file ids to a template through the file service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    [UdiDefinition("template-file", UdiType.StringUdi)]
    [UdiDefinition("stylesheet", UdiType.StringUdi)]
    [UdiDefinition("script", UdiType.StringUdi)]
    [UdiDefinition("partial-view", UdiType.StringUdi)]
    [UdiDefinition("partial-view-macro", UdiType.StringUdi)]
    [UdiDefinition("xslt", UdiType.StringUdi)]
    [UdiDefinition("usercontrol", UdiType.StringUdi)]
    [UdiDefinition("macroscript", UdiType.StringUdi)]
    [UdiDefinition("media-file", UdiType.StringUdi)]
    public class FileConnector : FileConnectorBase
    {
        private readonly IFileService _fileService;

        public FileConnector(IFileService fileService, IFileTypeCollection fileTypes)
            : base(fileTypes)
        {
            if (fileService == null) throw new ArgumentNullException("fileService");
            _fileService = fileService;
        }

        /// <summary>
        /// Returns null when the entity type is not in DeployConstants.FileConnectorTypes or when
        /// the handler yields no checksum stream. Otherwise the checksum is computed from the
        /// stream, which the using block then disposes.
        /// </summary>
        public override FileArtifact GetArtifact(StringUdi udi)
        {
            var fileTypeFor = FileTypes[udi.EntityType];
            if (DeployConstants.FileConnectorTypes.Contains(udi.EntityType) == false)
                return null;

            using (var stream = fileTypeFor.GetChecksumStream(udi))
            {
                return stream == null 
                    ? null 
                    : new FileArtifact(udi) { ChecksumValue = GetChecksum(stream) };
            }
        }

        /// <summary>
        /// The UDI's entity type picks which FileTypes handler reads the file; SetContentStream
        /// uses the same handler to write it.
        /// </summary>
        protected override Stream GetContentStream(StringUdi udi)
        {
            return FileTypes[udi.EntityType].GetStream(udi);
        }

        protected override void SetContentStream(StringUdi udi, Stream stream)
        {
            FileTypes[udi.EntityType].SetStream(udi, stream);
        }

        #region Dependencies / Explode

        /// <summary>
        /// Open (root) UDIs are rejected, and otherwise the range expands only to its own UDI.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            if (range.Udi.IsRoot)
                throw new NotSupportedException("Open Udi.");
            EnsureSelector(range, "this");
            udis.Add(range.Udi);
        }

        #endregion

        #region Range

        /// <summary>
        /// For template-file, sid is a numeric template id: non-numeric input throws
        /// ArgumentException, -1 (the root) is not supported, and an unknown id throws. Any other
        /// entity type builds a range directly from sid, using it as both id and name, and replaces
        /// the requested selector with this.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (entityType == "template-file")
            {
                if (!int.TryParse(sid, out int id))
                    throw new ArgumentException("Invalid identifier.", nameof(sid));

                if (id == -1)
                    throw new NotSupportedException("Open Udi.");

                var t = _fileService.GetTemplate(id);
                if (t == null)
                    throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

                return GetRange(t, selector);
            }

            return new NamedUdiRange(new StringUdi(entityType, sid), sid, "this");
        }

        public override NamedUdiRange GetRange(StringUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
                throw new NotSupportedException("Open Udi.");

            // Only template-file UDIs resolve here, looked up by the UDI's string id; other file
            // types throw NotSupportedException.
            if (udi.EntityType == "template-file")
            {
                var e = _fileService.GetTemplate(udi.Id);
                if (e == null)
                    throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

                return GetRange(e, selector);
            }

            throw new NotSupportedException("Entity type " + udi.EntityType + " is not supported here.");
        }

        /// <summary>
        /// Shared by both GetRange paths, so template ranges carry the template's own UDI and name
        /// and accept only this.
        /// </summary>
        private static NamedUdiRange GetRange(ITemplate e, string selector)
        {
            EnsureSelector(selector, "this");

            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }
 
        #endregion
    }
}
