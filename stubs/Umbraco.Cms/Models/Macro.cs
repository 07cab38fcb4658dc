// Stand-in for the host CMS: macros and their parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    public interface IMacro : IEntity
    {
        string Alias { get; set; }

        string Name { get; set; }

        bool UseInEditor { get; set; }

        int CacheDuration { get; set; }

        bool CacheByPage { get; set; }

        bool CacheByMember { get; set; }

        bool DontRender { get; set; }

        string MacroSource { get; set; }

        MacroTypes MacroType { get; set; }

        MacroPropertyCollection Properties { get; }
    }

    /// <summary>
    /// Each setter only stores its value, so no property is marked as changed, unlike the CMS's
    /// macro entity, which records changed properties for dirty tracking.
    /// </summary>
    public class Macro : EntityBase, IMacro
    {
        public Macro()
        { }

        public Macro(string alias, string name, string macroSource, MacroTypes macroType,
            bool cacheByPage = false, bool cacheByMember = false, bool dontRender = true, bool useInEditor = false, int cacheDuration = 0)
        {
            Alias = alias;
            Name = name;
            MacroSource = macroSource;
            MacroType = macroType;
            CacheByPage = cacheByPage;
            CacheByMember = cacheByMember;
            DontRender = dontRender;
            UseInEditor = useInEditor;
            CacheDuration = cacheDuration;
        }

        public string Alias { get; set; }

        public string Name { get; set; }

        public bool UseInEditor { get; set; }

        public int CacheDuration { get; set; }

        public bool CacheByPage { get; set; }

        public bool CacheByMember { get; set; }

        public bool DontRender { get; set; }

        public string MacroSource { get; set; }

        public MacroTypes MacroType { get; set; }

        public MacroPropertyCollection Properties { get; } = new MacroPropertyCollection();
    }

    public interface IMacroProperty
    {
        int Id { get; set; }

        Guid Key { get; set; }

        string Alias { get; set; }

        string Name { get; set; }

        int SortOrder { get; set; }

        string EditorAlias { get; set; }
    }

    public class MacroProperty : IMacroProperty
    {
        public MacroProperty()
        {
            Key = Guid.NewGuid();
        }

        public MacroProperty(string alias, string name, int sortOrder, string editorAlias)
            : this()
        {
            Alias = alias;
            Name = name;
            SortOrder = sortOrder;
            EditorAlias = editorAlias;
        }

        public int Id { get; set; }

        public Guid Key { get; set; }

        public string Alias { get; set; }

        public string Name { get; set; }

        public int SortOrder { get; set; }

        public string EditorAlias { get; set; }
    }

    /// <summary>
    /// The parameters of a macro, by alias (the alias is unique within a macro).
    /// </summary>
    public class MacroPropertyCollection
    {
        private readonly List<IMacroProperty> _items = new List<IMacroProperty>();

        public IEnumerable<IMacroProperty> Values => _items.ToList();

        public IEnumerable<string> Keys => _items.Select(x => x.Alias).ToList();

        public int Count => _items.Count;

        public IMacroProperty this[string alias] => Find(alias) ?? throw new KeyNotFoundException(alias);

        public bool ContainsKey(string alias) => Find(alias) != null;

        public bool TryGetValue(string alias, out IMacroProperty property)
        {
            property = Find(alias);
            return property != null;
        }

        public void Add(IMacroProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (ContainsKey(property.Alias))
                throw new ArgumentException($"A macro property with alias \"{property.Alias}\" already exists.");
            _items.Add(property);
        }

        public bool Remove(IMacroProperty property) => _items.Remove(property);

        public bool Remove(string alias) => _items.RemoveAll(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase)) > 0;

        /// <summary>
        /// Updates the property with the current alias; a null argument leaves that value as it is.
        /// </summary>
        public void UpdateProperty(string currentAlias, string name = null, int? sortOrder = null, string editorAlias = null, string newAlias = null)
        {
            var property = this[currentAlias];
            if (newAlias != null && !string.Equals(newAlias, currentAlias, StringComparison.OrdinalIgnoreCase) && ContainsKey(newAlias))
                throw new InvalidOperationException($"A macro property with alias \"{newAlias}\" already exists.");
            if (name != null) property.Name = name;
            if (sortOrder.HasValue) property.SortOrder = sortOrder.Value;
            if (editorAlias != null) property.EditorAlias = editorAlias;
            if (newAlias != null) property.Alias = newAlias;
        }

        private IMacroProperty Find(string alias)
            => _items.FirstOrDefault(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));
    }
}
