/*
 * Pairs a file's string identifier with whether that file was found.
 */
using Umbraco.Core;

namespace Umbraco.Deploy.Files
{
    public class FileData
    {
        public StringUdi Udi { get; set; }

        public bool Found { get; set; }
    }
}
