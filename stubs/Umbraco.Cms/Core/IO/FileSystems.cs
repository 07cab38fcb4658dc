// Stand-in for the host CMS: the file systems of the site (views, scripts, stylesheets, media).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Umbraco.Core.IO
{
    /// <summary>
    /// A file system: files by relative path, under a root folder served at a root url.
    /// </summary>
    public interface IFileSystem
    {
        bool FileExists(string path);

        Stream OpenFile(string path);

        void AddFile(string path, Stream stream, bool overrideIfExists = true);

        /// <summary>
        /// Adds a file from a physical file, copied or moved.
        /// </summary>
        void AddFile(string path, string physicalPath, bool copy = false);

        /// <summary>
        /// Gets a value indicating whether <see cref="AddFile(string, string, bool)"/> can be used.
        /// </summary>
        bool CanAddPhysical { get; }

        void DeleteFile(string path);

        IEnumerable<string> GetFiles(string path, string filter = "*");

        string GetFullPath(string path);

        string GetUrl(string path);
    }

    /// <summary>
    /// The file system of the media files.
    /// </summary>
    public interface IMediaFileSystem : IFileSystem
    {
    }

    /// <summary>
    /// The file systems of the site.
    /// </summary>
    public interface IFileSystems
    {
        IFileSystem MacroPartialsFileSystem { get; }

        IFileSystem PartialViewsFileSystem { get; }

        IFileSystem StylesheetsFileSystem { get; }

        IFileSystem ScriptsFileSystem { get; }

        IFileSystem MvcViewsFileSystem { get; }
    }

    /// <summary>
    /// A file system over a physical folder.
    /// </summary>
    public class PhysicalFileSystem : IFileSystem
    {
        private readonly string _rootPath;
        private readonly string _rootUrl;

        /// <param name="virtualRoot">The virtual path of the root folder, e.g. ~/scripts.</param>
        public PhysicalFileSystem(string virtualRoot)
        {
            if (string.IsNullOrWhiteSpace(virtualRoot)) throw new ArgumentNullException(nameof(virtualRoot));
            _rootPath = Path.GetFullPath(IOHelper.MapPath(virtualRoot)).TrimEnd(Path.DirectorySeparatorChar);
            _rootUrl = virtualRoot.TrimStart('~').TrimEnd('/');
        }

        public bool CanAddPhysical => true;

        public bool FileExists(string path) => File.Exists(GetFullPath(path));

        public Stream OpenFile(string path) => File.OpenRead(GetFullPath(path));

        public void AddFile(string path, Stream stream, bool overrideIfExists = true)
        {
            var fullPath = GetFullPath(path);
            if (File.Exists(fullPath) && !overrideIfExists) throw new InvalidOperationException($"File \"{path}\" already exists.");
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
            using (var target = File.Create(fullPath))
                stream.CopyTo(target);
        }

        public void AddFile(string path, string physicalPath, bool copy = false)
        {
            var fullPath = GetFullPath(path);
            if (string.Equals(Path.GetFullPath(physicalPath), fullPath, StringComparison.Ordinal)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            if (File.Exists(fullPath)) File.Delete(fullPath);
            if (copy)
                File.Copy(physicalPath, fullPath);
            else
                File.Move(physicalPath, fullPath);
        }

        public void DeleteFile(string path)
        {
            var fullPath = GetFullPath(path);
            if (File.Exists(fullPath)) File.Delete(fullPath);
        }

        public IEnumerable<string> GetFiles(string path, string filter = "*")
        {
            var fullPath = GetFullPath(path ?? string.Empty);
            if (!Directory.Exists(fullPath)) return Enumerable.Empty<string>();
            return Directory.GetFiles(fullPath, filter)
                .Select(x => x.Substring(_rootPath.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'));
        }

        /// <summary>
        /// Gets the physical path of a file; the path is relative to the root, or already a full path under it.
        /// </summary>
        /// <exception cref="UnauthorizedAccessException">The path leads out of the root folder.</exception>
        public string GetFullPath(string path)
        {
            path = (path ?? string.Empty).Replace('\\', '/');
            if (path.StartsWith(_rootUrl + "/", StringComparison.OrdinalIgnoreCase)) path = path.Substring(_rootUrl.Length);
            var fullPath = Path.GetFullPath(path.StartsWith(_rootPath) ? path : Path.Combine(_rootPath, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            if (fullPath != _rootPath && !fullPath.StartsWith(_rootPath + Path.DirectorySeparatorChar))
                throw new UnauthorizedAccessException($"Path \"{path}\" is outside of the file system's root.");
            return fullPath;
        }

        public string GetUrl(string path) => _rootUrl + "/" + (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// The media file system, over ~/media.
    /// </summary>
    public class MediaFileSystem : PhysicalFileSystem, IMediaFileSystem
    {
        public MediaFileSystem()
            : base(SystemDirectories.Media)
        { }
    }

    /// <summary>
    /// The file systems of the site, each over its folder, created on first use.
    /// </summary>
    public class FileSystems : IFileSystems
    {
        private readonly Lazy<IFileSystem> _macroPartials = new Lazy<IFileSystem>(() => new PhysicalFileSystem(SystemDirectories.MacroPartials));
        private readonly Lazy<IFileSystem> _partialViews = new Lazy<IFileSystem>(() => new PhysicalFileSystem(SystemDirectories.PartialViews));
        private readonly Lazy<IFileSystem> _stylesheets = new Lazy<IFileSystem>(() => new PhysicalFileSystem(SystemDirectories.Css));
        private readonly Lazy<IFileSystem> _scripts = new Lazy<IFileSystem>(() => new PhysicalFileSystem(SystemDirectories.Scripts));
        private readonly Lazy<IFileSystem> _mvcViews = new Lazy<IFileSystem>(() => new PhysicalFileSystem(SystemDirectories.MvcViews));

        public IFileSystem MacroPartialsFileSystem => _macroPartials.Value;

        public IFileSystem PartialViewsFileSystem => _partialViews.Value;

        public IFileSystem StylesheetsFileSystem => _stylesheets.Value;

        public IFileSystem ScriptsFileSystem => _scripts.Value;

        public IFileSystem MvcViewsFileSystem => _mvcViews.Value;
    }
}
