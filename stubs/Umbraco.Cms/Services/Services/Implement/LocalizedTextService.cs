// Stand-in for the host CMS: the back-office texts, read from the site's language files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="ILocalizedTextService"/> over the language files of the site: ~/umbraco/config/lang,
    /// then ~/App_Plugins/*/lang, then ~/config/lang (a later file overrides an earlier one). A file is named
    /// after its culture (en.xml, en-US.xml) and holds &lt;area alias="..."&gt;&lt;key alias="..."&gt;text&lt;/key&gt;&lt;/area&gt;.
    /// </summary>
    public class LocalizedTextService : ILocalizedTextService
    {
        private const string DefaultCulture = "en-US";

        private readonly ILogger _logger;
        private readonly Lazy<Dictionary<string, Dictionary<string, string>>> _texts;

        public LocalizedTextService(ILogger logger)
        {
            _logger = logger;
            _texts = new Lazy<Dictionary<string, Dictionary<string, string>>>(Load);
        }

        /// <summary>
        /// Gets the text of a key in an area, in the current UI culture, else in its neutral culture, else in
        /// English; "[alias]" when there is none.
        /// </summary>
        public string Localize(string area, string alias)
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            var cultures = new[] { culture.Name, culture.TwoLetterISOLanguageName, DefaultCulture, "en" };
            foreach (var name in cultures.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (_texts.Value.TryGetValue(name, out var texts) && texts.TryGetValue(area + "/" + alias, out var text))
                    return text;
            }

            return "[" + alias + "]";
        }

        /// <summary>
        /// Reads the texts of every language file, by culture, then by "area/key".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> Load()
        {
            var texts = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in GetFiles())
            {
                try
                {
                    var culture = Path.GetFileNameWithoutExtension(file);
                    if (!texts.TryGetValue(culture, out var cultureTexts))
                        texts[culture] = cultureTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var area in XDocument.Load(file).Root?.Elements("area") ?? Enumerable.Empty<XElement>())
                    {
                        foreach (var key in area.Elements("key"))
                            cultureTexts[(string) area.Attribute("alias") + "/" + (string) key.Attribute("alias")] = key.Value;
                    }
                }
                catch (Exception e)
                {
                    _logger.Warn(typeof(LocalizedTextService), e, "Could not read the language file {File}.", file);
                }
            }

            return texts;
        }

        private static IEnumerable<string> GetFiles()
        {
            var folders = new List<string> { IOHelper.MapPath("~/umbraco/config/lang") };
            var plugins = IOHelper.MapPath(SystemDirectories.AppPlugins);
            if (Directory.Exists(plugins))
            {
                folders.AddRange(Directory.GetDirectories(plugins)
                    .SelectMany(Directory.GetDirectories)
                    .Where(x => string.Equals(Path.GetFileName(x), "lang", StringComparison.OrdinalIgnoreCase)));
            }
            folders.Add(IOHelper.MapPath(SystemDirectories.Config + "/lang"));

            return folders.Where(Directory.Exists)
                .SelectMany(x => Directory.GetFiles(x, "*.xml").OrderBy(y => y, StringComparer.OrdinalIgnoreCase));
        }
    }
}
