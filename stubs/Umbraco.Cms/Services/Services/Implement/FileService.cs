// Stand-in for the host CMS: the file service: templates (umbracoNode rows and view files), partial views,
// partial view macros, scripts and stylesheets (files of the site's file systems).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Umbraco.Core.Events;
using Umbraco.Core.IO;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IFileService"/>. A template is a node (name, key, master template as parent)
    /// with its alias kept beside it, and a view file ~/Views/{alias}.cshtml; the other files are read and
    /// written in their file systems.
    /// </summary>
    public class FileService : IFileService
    {
        private static readonly Guid TemplateType = ObjectTypes.GetGuid(UmbracoObjectTypes.Template);
        private static readonly Encoding FileEncoding = new UTF8Encoding(false);

        private readonly IScopeProvider _scopeProvider;
        private readonly IFileSystems _fileSystems;

        public FileService(IScopeProvider scopeProvider, IFileSystems fileSystems)
        {
            _scopeProvider = scopeProvider;
            _fileSystems = fileSystems;
        }

        public static event TypedEventHandler<IFileService, SaveEventArgs<ITemplate>> SavedTemplate;

        public static event TypedEventHandler<IFileService, DeleteEventArgs<ITemplate>> DeletedTemplate;

        public static event TypedEventHandler<IFileService, SaveEventArgs<IPartialView>> SavedPartialView;

        public static event TypedEventHandler<IFileService, DeleteEventArgs<IPartialView>> DeletedPartialView;

        public static event TypedEventHandler<IFileService, SaveEventArgs<Script>> SavedScript;

        public static event TypedEventHandler<IFileService, DeleteEventArgs<Script>> DeletedScript;

        public static event TypedEventHandler<IFileService, SaveEventArgs<Stylesheet>> SavedStylesheet;

        public static event TypedEventHandler<IFileService, DeleteEventArgs<Stylesheet>> DeletedStylesheet;

        #region Templates

        public ITemplate GetTemplate(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, TemplateType)));

        public ITemplate GetTemplate(Guid id)
            => Read(db => Build(db, NodeStore.Get(db, id, TemplateType)));

        public ITemplate GetTemplate(string alias)
            => Read(db => Build(db, GetNodes(db).FirstOrDefault(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase)).Node));

        /// <summary>
        /// Gets the templates of the given aliases, or every template when none is given.
        /// </summary>
        public IEnumerable<ITemplate> GetTemplates(params string[] aliases)
            => Read(db => GetNodes(db)
                .Where(x => aliases == null || aliases.Length == 0 || aliases.Contains(x.Alias, StringComparer.OrdinalIgnoreCase))
                .Select(x => Build(db, x.Node))
                .ToList());

        public IEnumerable<ITemplate> GetTemplateChildren(int masterTemplateId)
            => Read(db => NodeStore.GetChildren(db, masterTemplateId, TemplateType).Select(x => Build(db, x)).ToList());

        public IEnumerable<ITemplate> GetTemplateDescendants(int masterTemplateId)
            => Read(db => NodeStore.GetDescendants(db, masterTemplateId, TemplateType).Select(x => Build(db, x)).ToList());

        /// <summary>
        /// Saves a template: its node, its alias, and its view file (the content when it has one; a new view
        /// when it has none and there is no file yet); raises <see cref="SavedTemplate"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">Another template has the alias, or the master template is not saved.</exception>
        public void SaveTemplate(ITemplate template, int userId = -1)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            if (string.IsNullOrWhiteSpace(template.Alias)) throw new ArgumentException("Cannot save a template without an alias.", nameof(template));

            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                if (GetNodes(db).Any(x => x.Node.NodeId != template.Id && string.Equals(x.Alias, template.Alias, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"A template with alias \"{template.Alias}\" already exists.");

                var masterId = template.MasterTemplateId?.Value ?? Constants.System.Root;
                if (masterId <= 0) masterId = Constants.System.Root;
                var master = masterId == Constants.System.Root ? null : NodeStore.Get(db, masterId, TemplateType)
                    ?? throw new InvalidOperationException($"No master template with id {masterId}.");

                var node = new TemplateNode
                {
                    Id = template.Id,
                    Key = template.Key,
                    Name = string.IsNullOrWhiteSpace(template.Name) ? template.Alias : template.Name,
                    ParentId = masterId,
                    CreateDate = template.CreateDate
                };
                SchemaNodes.Save(db, node, TemplateType, userId);
                template.Id = node.Id;
                template.Key = node.Key;
                template.UpdateDate = DateTime.Now;
                SchemaNodes.SaveData(db, node.Id, new TemplateData { Alias = template.Alias });

                var fileSystem = _fileSystems.MvcViewsFileSystem;
                var path = template.Alias + ".cshtml";
                if (template.Content == null && !fileSystem.FileExists(path))
                    template.Content = DefaultViewContent(master == null ? null : SchemaNodes.GetData<TemplateData>(db, master.NodeId)?.Alias);
                if (template.Content != null)
                    WriteFile(fileSystem, path, template.Content);
                (template as FileEntity)?.ResetOriginalPath();

                NodeStore.Raise(scope, SavedTemplate, this, new SaveEventArgs<ITemplate>(template, false), nameof(SavedTemplate));
                scope.Complete();
            }
        }

        public Stream GetTemplateFileContentStream(string filepath) => GetStream(_fileSystems.MvcViewsFileSystem, filepath);

        public long GetTemplateFileSize(string filepath) => GetSize(_fileSystems.MvcViewsFileSystem, filepath);

        public void SetTemplateFileContent(string filepath, Stream content) => _fileSystems.MvcViewsFileSystem.AddFile(filepath, content, true);

        #endregion

        #region Other files

        /// <summary>
        /// Gets a stylesheet by name or path (e.g. "rte", "rte.css" or "/css/rte.css"), or null when there is
        /// no such file.
        /// </summary>
        public Stylesheet GetStylesheetByName(string name)
        {
            var fileSystem = _fileSystems.StylesheetsFileSystem;
            var path = RelativePath(fileSystem, name, ".css");
            return path == null ? null : Load(fileSystem, new Stylesheet(path));
        }

        /// <summary>
        /// Gets a partial view macro by its path in the macro partials folder, or null when there is no such file.
        /// </summary>
        public IPartialView GetPartialViewMacro(string path)
        {
            var fileSystem = _fileSystems.MacroPartialsFileSystem;
            var relativePath = RelativePath(fileSystem, path, ".cshtml");
            return relativePath == null ? null : Load(fileSystem, new PartialView(PartialViewType.PartialViewMacro, relativePath));
        }

        public Stream GetPartialViewFileContentStream(string filepath) => GetStream(_fileSystems.PartialViewsFileSystem, filepath);

        public long GetPartialViewFileSize(string filepath) => GetSize(_fileSystems.PartialViewsFileSystem, filepath);

        public void SetPartialViewFileContent(string filepath, Stream content) => _fileSystems.PartialViewsFileSystem.AddFile(filepath, content, true);

        public Stream GetPartialViewMacroFileContentStream(string filepath) => GetStream(_fileSystems.MacroPartialsFileSystem, filepath);

        public long GetPartialViewMacroFileSize(string filepath) => GetSize(_fileSystems.MacroPartialsFileSystem, filepath);

        public void SetPartialViewMacroFileContent(string filepath, Stream content) => _fileSystems.MacroPartialsFileSystem.AddFile(filepath, content, true);

        public Stream GetScriptFileContentStream(string filepath) => GetStream(_fileSystems.ScriptsFileSystem, filepath);

        public long GetScriptFileSize(string filepath) => GetSize(_fileSystems.ScriptsFileSystem, filepath);

        public void SetScriptFileContent(string filepath, Stream content) => _fileSystems.ScriptsFileSystem.AddFile(filepath, content, true);

        public Stream GetStylesheetFileContentStream(string filepath) => GetStream(_fileSystems.StylesheetsFileSystem, filepath);

        public long GetStylesheetFileSize(string filepath) => GetSize(_fileSystems.StylesheetsFileSystem, filepath);

        public void SetStylesheetFileContent(string filepath, Stream content) => _fileSystems.StylesheetsFileSystem.AddFile(filepath, content, true);

        #endregion

        #region Store

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }

        private static List<(NodeDto Node, string Alias)> GetNodes(IUmbracoDatabase db)
            => NodeStore.GetAll(db, TemplateType).Select(x => (x, SchemaNodes.GetData<TemplateData>(db, x.NodeId)?.Alias)).ToList();

        /// <summary>
        /// Builds a template from its node, its alias, its master's node and its view file.
        /// </summary>
        private ITemplate Build(IUmbracoDatabase db, NodeDto node)
        {
            if (node == null) return null;
            var template = new Template(node.Text, SchemaNodes.GetData<TemplateData>(db, node.NodeId)?.Alias ?? node.Text)
            {
                Id = node.NodeId,
                Key = node.UniqueId,
                CreateDate = node.CreateDate,
                UpdateDate = node.CreateDate
            };
            var master = node.ParentId > 0 ? NodeStore.Get(db, node.ParentId, TemplateType) : null;
            template.SetMasterTemplate(master == null ? null : new Template(master.Text, SchemaNodes.GetData<TemplateData>(db, master.NodeId)?.Alias ?? master.Text)
            {
                Id = master.NodeId,
                Key = master.UniqueId
            });
            template.IsMasterTemplate = NodeStore.GetChildren(db, node.NodeId, TemplateType).Count > 0;
            Load(_fileSystems.MvcViewsFileSystem, template);
            template.ResetOriginalPath();
            return template;
        }

        /// <summary>
        /// Gets the path of a file relative to its file system from a name or a virtual path, with the given
        /// extension; null when there is no such file.
        /// </summary>
        private static string RelativePath(IFileSystem fileSystem, string name, string extension)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var rootUrl = fileSystem.GetUrl(string.Empty).TrimEnd('/');
            var path = name.Replace('\\', '/').TrimStart('~');
            if (path.StartsWith(rootUrl + "/", StringComparison.OrdinalIgnoreCase)) path = path.Substring(rootUrl.Length);
            path = path.TrimStart('/');
            if (!path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) path += extension;
            try
            {
                return fileSystem.FileExists(path) ? path : null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static T Load<T>(IFileSystem fileSystem, T file)
            where T : FileEntity
        {
            var path = file.Path;
            if (!fileSystem.FileExists(path)) return file;
            using (var reader = new StreamReader(fileSystem.OpenFile(path), FileEncoding))
                file.Content = reader.ReadToEnd();
            if (!(file is ITemplate))
            {
                var fullPath = fileSystem.GetFullPath(path);
                file.VirtualPath = fileSystem.GetUrl(path);
                file.CreateDate = System.IO.File.GetCreationTime(fullPath);
                file.UpdateDate = System.IO.File.GetLastWriteTime(fullPath);
            }
            return file;
        }

        private static void WriteFile(IFileSystem fileSystem, string path, string content)
        {
            using (var stream = new MemoryStream(FileEncoding.GetBytes(content)))
                fileSystem.AddFile(path, stream, true);
        }

        /// <summary>
        /// Gets the content of a new view, with the layout of its master template.
        /// </summary>
        private static string DefaultViewContent(string masterAlias)
            => "@inherits Umbraco.Web.Mvc.UmbracoViewPage" + Environment.NewLine
               + "@{" + Environment.NewLine
               + "\tLayout = " + (masterAlias == null ? "null" : "\"" + masterAlias + ".cshtml\"") + ";" + Environment.NewLine
               + "}";

        /// <summary>
        /// Gets a file's stream, or null when there is no such file.
        /// </summary>
        private static Stream GetStream(IFileSystem fileSystem, string filepath)
        {
            try
            {
                return fileSystem.FileExists(filepath) ? fileSystem.OpenFile(filepath) : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a file's size, or -1 when there is no such file.
        /// </summary>
        private static long GetSize(IFileSystem fileSystem, string filepath)
        {
            try
            {
                return fileSystem.FileExists(filepath) ? new FileInfo(fileSystem.GetFullPath(filepath)).Length : -1;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return -1;
            }
        }

        /// <summary>
        /// What is kept of a template beside its node.
        /// </summary>
        private class TemplateData
        {
            public string Alias { get; set; }
        }

        /// <summary>
        /// The tree entity that stands for a template when its node is written.
        /// </summary>
        private class TemplateNode : TreeEntityBase
        {
        }

        #endregion
    }
}
