// Stand-in for the host CMS: file entities (templates, partial views, scripts, stylesheets).
using System;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A file kept by the CMS, identified by its path.
    /// </summary>
    public interface IFile : IEntity
    {
        string Name { get; }

        string Alias { get; }

        /// <summary>
        /// Gets or sets the path relative to the file system root of its kind.
        /// </summary>
        string Path { get; set; }

        string OriginalPath { get; }

        string Content { get; set; }

        string VirtualPath { get; set; }
    }

    /// <summary>
    /// Holds a file entity. (Named so that it does not clash with System.IO.File in the add-on's files that import
    /// both namespaces; the add-on never names this base class.)
    /// </summary>
    public abstract class FileEntity : EntityBase, IFile
    {
        private string _path;

        protected FileEntity(string path)
        {
            _path = path ?? string.Empty;
            OriginalPath = _path;
        }

        public virtual string Name => System.IO.Path.GetFileName(Path);

        public virtual string Alias => System.IO.Path.GetFileNameWithoutExtension(Path);

        public virtual string Path
        {
            get => _path;
            set => _path = (value ?? string.Empty).Replace('\\', '/');
        }

        public string OriginalPath { get; private set; }

        public virtual string Content { get; set; }

        public virtual string VirtualPath { get; set; }

        /// <summary>
        /// Makes the current path the original path, once the file is written.
        /// </summary>
        public void ResetOriginalPath() => OriginalPath = _path;
    }

    public enum PartialViewType
    {
        Unknown,
        PartialView,
        PartialViewMacro
    }

    /// <summary>
    /// A partial view, or a partial view macro.
    /// </summary>
    public interface IPartialView : IFile
    {
        PartialViewType ViewType { get; }
    }

    public class PartialView : FileEntity, IPartialView
    {
        public PartialView(PartialViewType viewType, string path)
            : base(path)
        {
            ViewType = viewType;
        }

        public PartialViewType ViewType { get; }
    }

    public class Script : FileEntity
    {
        public Script(string path)
            : base(path)
        { }
    }

    public class Stylesheet : FileEntity
    {
        public Stylesheet(string path)
            : base(path)
        { }
    }

    /// <summary>
    /// A template (a view), with its master template.
    /// </summary>
    public interface ITemplate : IFile
    {
        new string Name { get; set; }

        new string Alias { get; set; }

        string MasterTemplateAlias { get; }

        Lazy<int> MasterTemplateId { get; set; }

        bool IsMasterTemplate { get; set; }

        void SetMasterTemplate(ITemplate masterTemplate);
    }

    public class Template : FileEntity, ITemplate
    {
        private string _alias;
        private string _virtualPath;

        public Template(string name, string alias)
            : base(string.Empty)
        {
            Name = name;
            Alias = alias;
            ResetOriginalPath();
        }

        public new string Name { get; set; }

        /// <summary>
        /// Gets or sets the alias; the file name follows it.
        /// </summary>
        public new string Alias
        {
            get => _alias;
            set
            {
                _alias = value;
                Path = value + ".cshtml";
            }
        }

        public override string VirtualPath
        {
            get => _virtualPath ?? "~/Views/" + Path;
            set => _virtualPath = value;
        }

        public string MasterTemplateAlias { get; private set; }

        public Lazy<int> MasterTemplateId { get; set; }

        public bool IsMasterTemplate { get; set; }

        public void SetMasterTemplate(ITemplate masterTemplate)
        {
            if (masterTemplate == null)
            {
                MasterTemplateAlias = null;
                MasterTemplateId = new Lazy<int>(() => -1);
                return;
            }
            MasterTemplateAlias = masterTemplate.Alias;
            MasterTemplateId = new Lazy<int>(() => masterTemplate.Id);
        }
    }

    /// <summary>
    /// A template whose view file is kept on disk.
    /// </summary>
    public class TemplateOnDisk : Template
    {
        public TemplateOnDisk(string name, string alias)
            : base(name, alias)
        {
            IsOnDisk = true;
        }

        public bool IsOnDisk { get; set; }
    }
}
