// Stand-in for the host's forms add-on: the text files of the text-file prevalue sources, one value a line
// ("value" or "value|caption").
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core.IO;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Forms.Core.Data
{
    public interface IPreValueTextFileStorage
    {
        /// <summary>
        /// Reads the values of a text file (a path of the site).
        /// </summary>
        IEnumerable<PreValue> GetTextFilePreValues(string path);

        /// <summary>
        /// Writes values into a text file (a path of the site), replacing its content.
        /// </summary>
        void SaveValuesIntoFile(IEnumerable<string> values, string path);
    }

    public class PreValueTextFileStorage : IPreValueTextFileStorage
    {
        public IEnumerable<PreValue> GetTextFilePreValues(string path)
        {
            return File.ReadAllLines(IOHelper.MapPath(path))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x =>
                {
                    var pos = x.IndexOf('|');
                    return pos < 0
                        ? new PreValue { Value = x }
                        : new PreValue { Value = x.Substring(0, pos), Caption = x.Substring(pos + 1) };
                })
                .ToList();
        }

        public void SaveValuesIntoFile(IEnumerable<string> values, string path)
        {
            var physicalPath = IOHelper.MapPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(physicalPath));
            File.WriteAllLines(physicalPath, values ?? Enumerable.Empty<string>());
        }
    }
}
