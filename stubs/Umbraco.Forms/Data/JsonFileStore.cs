// Stand-in for the host's forms add-on: keeps definitions as JSON files under the site's App_Data/UmbracoForms/Data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Umbraco.Core.IO;

namespace Umbraco.Forms.Data.Storage
{
    /// <summary>
    /// Keeps the definitions of one kind, one file each: App_Data/UmbracoForms/Data/{kind}/{id}.json.
    /// </summary>
    internal class JsonFileStore<T>
        where T : class
    {
        private static readonly object Locker = new object();
        private readonly string _kind;
        private readonly Func<T, Guid> _getId;

        public JsonFileStore(string kind, Func<T, Guid> getId)
        {
            _kind = kind;
            _getId = getId;
        }

        private string Folder => IOHelper.MapPath("~/App_Data/UmbracoForms/Data/" + _kind);

        private string GetPath(Guid id) => Path.Combine(Folder, id.ToString("D") + ".json");

        public IEnumerable<T> GetAll()
        {
            lock (Locker)
            {
                if (!Directory.Exists(Folder))
                    return Enumerable.Empty<T>();
                return Directory.GetFiles(Folder, "*.json")
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .Select(x => JsonConvert.DeserializeObject<T>(File.ReadAllText(x)))
                    .Where(x => x != null)
                    .ToList();
            }
        }

        /// <summary>
        /// Gets a definition, or null when there is none with that id.
        /// </summary>
        public T Get(Guid id)
        {
            lock (Locker)
            {
                var path = GetPath(id);
                return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
            }
        }

        public void Save(T item)
        {
            lock (Locker)
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(GetPath(_getId(item)), JsonConvert.SerializeObject(item, Formatting.Indented));
            }
        }
    }
}
