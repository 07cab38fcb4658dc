/*
 * Holds two marker-file names and reads the SQL Azure install marker under ~/App_Data. The disk
 * service deletes the marker if it exists and gets a callback that rewinds the stream when
 * seekable and reads its first line. That line becomes the connection string.
 */
namespace Umbraco.Deploy.Cloud
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Umbraco.Deploy.Disk;

    internal class MarkerFileHelper
    {
        public const string AzureInitializeMarker = "deploy-azure-initialize";

        public const string InstallAzureMarker = "install-sqlazure";

        public static bool DeleteSqlAzureMarkerIfExists(out string connectionString)
        {
            List<string> allLines = new List<string>();

            var result = DiskService.DeleteMarkerFileIfExists(
                InstallAzureMarker,
                (stream) =>
                {
                    if (stream.CanSeek)
                    {
                        stream.Position = 0;
                    }

                    // The final true leaves the stream open when the reader is disposed, so the
                    // disk service can still use it.
                    using (var readStream = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
                    {
                        allLines.Add(readStream.ReadLine());
                    }
                },
                "~/App_Data");

            // If the callback never ran or read nothing, the connection string is empty rather
            // than null.
            connectionString = allLines.Any() ? allLines[0] : string.Empty;

            return result;
        }
    }
}
