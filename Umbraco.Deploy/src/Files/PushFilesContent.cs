/*
 * Streams a set of files as one multipart/mixed HTTP body. Each file is written as its own part
 * directly into the output stream when the transport asks for content, with no buffering. Each
 * part carries the file's content type, length, file name and identifier in headers. A file whose
 * length cannot be read gets an empty part flagged as not found, so the receiver still gets one
 * part per identifier. The body ends with the closing boundary, and then the output stream is
 * closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Umbraco.Core;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Files
{
    public class PushFilesContent : PushStreamContent
    {
        /// <summary>
        /// The boundary is the first 16 of the 32 hex characters from a new GUID formatted with N.
        /// </summary>
        public PushFilesContent(IFileTypeCollection fileTypes, IEnumerable<StringUdi> udis)
            : this(fileTypes, udis, Guid.NewGuid().ToString("N").Substring(0, 16))
        { }

        private PushFilesContent(IFileTypeCollection fileTypes, IEnumerable<StringUdi> udis, string boundary)
            : base((outputStream, content, context) => OnStreamAvailable(outputStream, boundary, fileTypes, udis))
        {
            Headers.TryAddWithoutValidation("Content-Type", "multipart/mixed; boundary=" + boundary);
        }

        public void AddHeader(string name, string value)
        {
            Headers.TryAddWithoutValidation(name, value);
        }

        private static async Task OnStreamAvailable(Stream outputStream, string boundary, IFileTypeCollection fileTypes, IEnumerable<StringUdi> udis)
        {
            foreach (var udi in udis)
            {
                // The MIME type is looked up from the identifier's Id, treated as a file name; an
                // unrecognised extension gets the mapping's default type.
                var contentType = new MediaTypeHeaderValue(MimeMapping.GetMimeMapping(udi.Id));
                long fileLength;
                // Any error while reading the length is swallowed and becomes -1, which sends a
                // not-found part instead of failing the whole body.
                try
                {
                    fileLength = fileTypes[udi.EntityType].GetLength(udi);
                }
                catch
                {
                    fileLength = -1;
                }

                var fileStream = fileLength >= 0 ? fileTypes[udi.EntityType].GetStream(udi) : null;
                WriteTo(outputStream, "--" + boundary + "\r\n");
                if (fileStream != null)
                {
                    try
                    {
                        WriteTo(outputStream, string.Format("Content-Type: {0}\r\n", contentType));
                        WriteTo(outputStream, string.Format("Content-Length: {0}\r\n", fileLength));
                        WriteTo(outputStream, "Content-Disposition: file; filename=\"" + udi.Id + "\"\r\n");
                        WriteTo(outputStream, string.Format("{0}: {1}\r\n", "X-Umbraco-Deploy-Udi", udi));
                        WriteTo(outputStream, "\r\n");
                        // The declared Content-Length comes from GetLength, not from the bytes
                        // actually copied here.
                        await fileStream.CopyToAsync(outputStream);
                    }
                    finally
                    {
                        fileStream.Dispose();
                    }
                }
                else
                {
                    WriteTo(outputStream, "Content-Type: text/plain\r\n");
                    WriteTo(outputStream, "Content-Length: 0\r\n");
                    WriteTo(outputStream, "X-Umbraco-Deploy-File: NotFound\r\n");
                    WriteTo(outputStream, string.Format("{0}: {1}\r\n", "X-Umbraco-Deploy-Udi", udi));
                    WriteTo(outputStream, "\r\n");
                }
                // This blank line ends the part's content before the next boundary.
                WriteTo(outputStream, "\r\n");
            }
            WriteTo(outputStream, "--" + boundary + "--\r\n");
            // Closing the stream tells PushStreamContent the body is complete; without it the
            // request would never finish.
            outputStream.Close();
        }

        private static void WriteTo(Stream stream, string s)
        {
            // Headers and boundaries are written as UTF-8, so a non-ASCII file name in
            // Content-Disposition goes out as raw UTF-8 bytes.
            var buffer = Encoding.UTF8.GetBytes(s);
            stream.Write(buffer, 0, buffer.Length);
        }
    }
}
