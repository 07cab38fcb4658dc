// Stand-in for the host CMS: property (data) editors, their configuration editors and their collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Web.PropertyEditors;

namespace Umbraco.Core.PropertyEditors
{
    /// <summary>
    /// A property editor, known by its alias.
    /// </summary>
    public interface IDataEditor
    {
        string Alias { get; }

        string Name { get; }

        IConfigurationEditor GetConfigurationEditor();
    }

    /// <summary>
    /// Converts a data type configuration from and to its stored form (json).
    /// </summary>
    public interface IConfigurationEditor
    {
        /// <summary>
        /// Gets a new default configuration object.
        /// </summary>
        object DefaultConfigurationObject { get; }

        object FromDatabase(string configurationJson);
    }

    /// <summary>
    /// A configuration editor whose configuration is a dictionary of values.
    /// </summary>
    public class ConfigurationEditor : IConfigurationEditor
    {
        /// <summary>
        /// Serializes a configuration object to the json stored for it; null gives null.
        /// </summary>
        public static string ToDatabase(object configuration)
        {
            switch (configuration)
            {
                case null:
                    return null;
                case string s:
                    return s;
                default:
                    return JsonConvert.SerializeObject(configuration, Formatting.None);
            }
        }

        public virtual object DefaultConfigurationObject => new Dictionary<string, object>();

        public virtual object FromDatabase(string configurationJson)
        {
            if (string.IsNullOrWhiteSpace(configurationJson))
                return DefaultConfigurationObject;
            return JObject.Parse(configurationJson).ToObject<Dictionary<string, object>>();
        }
    }

    /// <summary>
    /// A configuration editor whose configuration is an object of a given type.
    /// </summary>
    public class ConfigurationEditor<TConfiguration> : ConfigurationEditor
        where TConfiguration : class, new()
    {
        public override object DefaultConfigurationObject => new TConfiguration();

        public override object FromDatabase(string configurationJson)
        {
            if (string.IsNullOrWhiteSpace(configurationJson))
                return DefaultConfigurationObject;
            return JsonConvert.DeserializeObject<TConfiguration>(configurationJson);
        }
    }

    /// <summary>
    /// A property editor with a dictionary configuration.
    /// </summary>
    public class DataEditor : IDataEditor
    {
        public DataEditor(string alias, string name = null)
        {
            Alias = alias ?? throw new ArgumentNullException(nameof(alias));
            Name = name ?? alias;
        }

        public string Alias { get; }

        public string Name { get; }

        public virtual IConfigurationEditor GetConfigurationEditor() => new ConfigurationEditor();
    }

    /// <summary>
    /// A property editor with a typed configuration.
    /// </summary>
    public class DataEditor<TConfiguration> : DataEditor
        where TConfiguration : class, new()
    {
        public DataEditor(string alias, string name = null)
            : base(alias, name)
        { }

        public override IConfigurationEditor GetConfigurationEditor() => new ConfigurationEditor<TConfiguration>();
    }

    /// <summary>
    /// The property editors installed, by alias.
    /// </summary>
    public class PropertyEditorCollection : IEnumerable<IDataEditor>
    {
        private readonly List<IDataEditor> _editors;

        public PropertyEditorCollection(IEnumerable<IDataEditor> editors)
        {
            _editors = editors?.ToList() ?? new List<IDataEditor>();
        }

        /// <summary>
        /// Gets the editor with the alias, or null when none is installed.
        /// </summary>
        public IDataEditor this[string alias] => _editors.FirstOrDefault(x => x.Alias == alias);

        public IEnumerator<IDataEditor> GetEnumerator() => _editors.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Creates the editors that come with the CMS (those that the add-on names).
        /// </summary>
        public static IEnumerable<IDataEditor> CreateCoreEditors()
        {
            return new IDataEditor[]
            {
                new DataEditor("Umbraco.Tags", "Tags"),
                new DataEditor("Umbraco.MediaPicker", "Media Picker"),
                new DataEditor("Umbraco.MediaPicker3", "Media Picker"),
                new DataEditor("Umbraco.MemberGroupPicker", "Member Group Picker"),
                new DataEditor("Umbraco.MultiNodeTreePicker", "Multinode Treepicker"),
                new DataEditor<ContentPickerConfiguration>("Umbraco.ContentPicker", "Content Picker"),
                new DataEditor<RichTextConfiguration>("Umbraco.TinyMCE", "Rich Text Editor"),
                new DataEditor<GridConfiguration>("Umbraco.Grid", "Grid layout"),
            };
        }
    }
}
