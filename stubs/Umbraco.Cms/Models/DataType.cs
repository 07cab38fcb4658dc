// Stand-in for the host CMS: data types (a property editor with its configuration).
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.PropertyEditors;

namespace Umbraco.Core.Models
{
    /// <summary>
    /// A data type: a property editor, how values are stored, and the editor's configuration.
    /// </summary>
    public interface IDataType : IUmbracoEntity
    {
        IDataEditor Editor { get; set; }

        string EditorAlias { get; }

        ValueStorageType DatabaseType { get; set; }

        object Configuration { get; set; }

        /// <summary>
        /// Gets the configuration as a given type, converting it when it is held in another form.
        /// </summary>
        T ConfigurationAs<T>() where T : class;
    }

    public class DataType : TreeEntityBase, IDataType
    {
        private IDataEditor _editor;
        private object _configuration;

        public DataType(IDataEditor editor, int parentId = -1)
        {
            _editor = editor ?? throw new ArgumentNullException(nameof(editor));
            ParentId = parentId;
            _configuration = editor.GetConfigurationEditor().DefaultConfigurationObject;
        }

        /// <summary>
        /// Gets or sets the editor; a new editor converts the configuration to its own form.
        /// </summary>
        public IDataEditor Editor
        {
            get => _editor;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (value == _editor) return;
                var json = ConfigurationEditor.ToDatabase(_configuration);
                _editor = value;
                _configuration = _editor.GetConfigurationEditor().FromDatabase(json);
            }
        }

        public string EditorAlias => _editor.Alias;

        public ValueStorageType DatabaseType { get; set; }

        public object Configuration
        {
            get => _configuration;
            set => _configuration = value;
        }

        public T ConfigurationAs<T>() where T : class
        {
            switch (_configuration)
            {
                case null:
                    return null;
                case T typed:
                    return typed;
                case string json:
                    return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<T>(json);
                default:
                    return JObject.FromObject(_configuration).ToObject<T>();
            }
        }
    }
}
