/*
 * Deploys file-based entities (templates, scripts, stylesheets, partial views, macro scripts,
 * partial view macros and media files), all addressed by string UDIs. Each artifact carries only a
 * checksum. For media files under the Metadata setting, the checksum is built from the path and
 * the file length. For everything else, it is computed from the file contents. Reading and writing
 * content is delegated to the file type registered for the UDI's entity type. Ranges always cover
 * a single file with the "This" selector, and templates can also be resolved by their int id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    [UdiDefinition(DeployConstants.EntityTypes.TemplateFile, UdiType.StringUdi)]
    [UdiDefinition(DeployConstants.EntityTypes.ScriptFile, UdiType.StringUdi)]
    [UdiDefinition(DeployConstants.EntityTypes.StylesheetFile, UdiType.StringUdi)]
    [UdiDefinition(DeployConstants.EntityTypes.PartialView, UdiType.StringUdi)]
    [UdiDefinition(DeployConstants.EntityTypes.MacroScript, UdiType.StringUdi)]
    [UdiDefinition(DeployConstants.EntityTypes.PartialViewMacro, UdiType.StringUdi)]
    [UdiDefinition(DeployConstants.EntityTypes.MediaFile, UdiType.StringUdi)]
    public class FileConnector : FileConnectorBase2
    {
        private readonly IFileService _fileService;
        private readonly IDeploySettings _deploySettings;
        private readonly ILogger _logger;

        /// <summary>
        /// Resolves the deploy settings and logger from the global service locator, then uses the
        /// full constructor.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public FileConnector(IFileService fileService, IFileTypeCollection fileTypes)
            : this(fileService, fileTypes, Current.Configs.DeploySettings(), Current.Factory.GetInstance<ILogger>())
        { }

        public FileConnector(IFileService fileService, IFileTypeCollection fileTypes, IDeploySettings deploySettings, ILogger logger)
            : base(fileTypes)
        {
            _fileService = fileService;
            _deploySettings = deploySettings;
            _logger = logger;
        }

        /// <summary>
        /// Returns null, which means no artifact, for entity types outside
        /// DeployConstants.FileConnectorTypes, for media whose length cannot be read, and for files
        /// with no checksum stream.
        /// </summary>
        public override FileArtifact GetArtifact(StringUdi udi, IContextCache contextCache)
        {
            var fileType = FileTypes[udi.EntityType];
            if (DeployConstants.FileConnectorTypes.Contains(udi.EntityType) == false)
            {
                return null;
            }

            // A metadata checksum is the path and query joined to the length: for example
            // "/media/abc/photo.jpg" of 2048 bytes gives "/media/abc/photo.jpg#2048", so an edit
            // that keeps the same path and length yields the same checksum.
            if (udi.EntityType == DeployConstants.EntityTypes.MediaFile && _deploySettings.MediaFileChecksumCalculationMethod == MediaFileChecksumCalculationMethod.Metadata)
            {
                var path = udi.UriValue.PathAndQuery;
                long length;
                try
                {
                    // Any exception while reading the length is logged as a warning and turns into
                    // a null artifact rather than failing the caller.
                    length = fileType.GetLength(udi);
                }
                catch (Exception e)
                {
                    _logger.Warn<FileConnector>(e, $"Could not create artifact for {udi} calculating checksum from file name and length ({path}, as retrieving the length of the file triggered an exception. Most likely this is because the file cannot be found.");
                    return null;
                }
                _logger.Debug<FileConnector>($"FileConnector: created artifact for {udi} calculating checksum from file name and length ({path}, {length}).");
                return new FileArtifact(udi)
                {
                    ChecksumValue = path + "#" + length
                };
            }

            // The content checksum reads the whole stream, which is disposed once the artifact is
            // built.
            var stream = fileType.GetChecksumStream(udi);
            
            if (stream == null)
            {
                return null;
            }
            
            _logger.Debug<FileConnector>($"FileConnector: created artifact for {udi} having calculated checksum from file contents.");
            using (stream)
            {
                return new FileArtifact(udi)
                {
                    ChecksumValue = GetChecksum(stream)
                };
            }
        }

        protected override Stream GetContentStream(StringUdi udi)
        {
            var fileType = FileTypes[udi.EntityType];
            return fileType.GetStream(udi);
        }

        protected override void SetContentStream(StringUdi udi, Stream stream)
        {
            var fileType = FileTypes[udi.EntityType];
            fileType.SetStream(udi, stream);
        }

        #region Explode

        /// <summary>
        /// The open root UDI is rejected, and only the "This" selector is accepted, so a range
        /// expands to the file itself.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            // open udi = not supported
            if (range.Udi.IsRoot)
                throw new NotSupportedException("Open Udi.");

            EnsureSelector(range, DeployConstants.Selectors.This);

            udis.Add(range.Udi);
        }

        #endregion

        #region GetRange

        /// <summary>
        /// Templates are looked up by int id, which must exist and not be the system root. For any
        /// other type, the sid becomes both the UDI id and the range name, and the passed selector
        /// is replaced by "This".
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (entityType == DeployConstants.EntityTypes.TemplateFile)
            {
                if (!int.TryParse(sid, out int id)) throw new ArgumentException("Invalid identifier.", nameof(sid));
                // there is NO open udi for templates - can't do without an identifier
                if (id == Constants.System.Root) throw new NotSupportedException("Open Udi.");

                // get the entity, throw if it does not exist
                var entity = _fileService.GetTemplate(id);
                if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

                return GetRange(entity, selector);
            }

            return new NamedUdiRange(new StringUdi(entityType, sid), sid, DeployConstants.Selectors.This);
        }

        /// <summary>
        /// Only template UDIs can be turned into a range here; every other file type throws.
        /// </summary>
        public override NamedUdiRange GetRange(StringUdi udi, string selector)
        {
            EnsureType(udi);

            // there is NO open udi for scripts - can't do without a path
            if (udi.IsRoot)
                throw new NotSupportedException("Open Udi.");

            if (udi.EntityType == DeployConstants.EntityTypes.TemplateFile)
            {
                // get the entity, throw if it does not exist
                var entity = _fileService.GetTemplate(udi.Id);
                if (entity == null) throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

                return GetRange(entity, selector);
            }

            throw new NotSupportedException("Entity type " + udi.EntityType + " is not supported here.");
        }

        /// <summary>
        /// A template range is labelled with the template's name, and any selector other than
        /// "This" is rejected.
        /// </summary>
        private static NamedUdiRange GetRange(ITemplate e, string selector)
        {
            EnsureSelector(selector, DeployConstants.Selectors.This);
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion
    }
}
