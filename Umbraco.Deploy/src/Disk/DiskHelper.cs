using System.IO;
using System.Text;

namespace Umbraco.Deploy.Disk
{
    internal static class DiskHelper
    {
        /// <summary>
        ///  Writes a deploy marker file to the root state directory for the deploy operation
        /// </summary>
        public static void WriteDeployMarkerFile(DirectoryInfo stateDirectory, string operationTrigger)
        {
            //overwrite any previously written file
            var filePath = Path.Combine(stateDirectory.FullName, operationTrigger);
            
            // File.Create truncates an existing file, so an earlier marker of the same name is
            // replaced.
            File.Create(filePath).Dispose();

            //now write the file
            using (var file = File.Create(filePath))
            {
                var encoding = new UTF8Encoding(true);
                // GetBytes adds no byte order mark, so the marker stays empty.
                var bytes = encoding.GetBytes(string.Empty);
                file.Write(bytes, 0, bytes.Length);
            }
        }

    }
}
