/*
 * Exposes HTTP endpoints that write, delete and read files under the site's base directory, and
 * pushes each write or delete to every client connected to LiveEditHub. Each action checks Basic
 * credentials against back office users before touching the file system. It then resolves the
 * requested path through MapSitePath, which refuses anything that lands outside the base
 * directory. Uploads are multipart with exactly one part, and writes happen under a static lock so
 * concurrent uploads are serialised together with their broadcast.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.Cloud.LiveEditing
{
    /// <summary>
    /// API Controller for Live File Editing
    /// </summary>
    public class LiveEditController : UmbracoApiController
    {
        /// <summary>
        /// Static so it is shared by every controller instance; it serialises file writes and their
        /// broadcasts.
        /// </summary>
        private static readonly object Locker = new object();
        private readonly IHubContext _hub;
        public LiveEditController()
        {
            // The hub context lets this controller call client methods on LiveEditHub connections
            // without being a hub itself.
            _hub = GlobalHost.ConnectionManager.GetHubContext<LiveEditHub>();
        }

        /// <summary>
        /// POST content to update a file
        /// </summary>
        /// <param name="path">relative path, i.e. /App_Code/myclass.cs</param>
        [HttpPost]
        public async Task<HttpResponseMessage> UpdateFile(string path)
        {
            // Check the content type
            if (Request.Content.IsMimeMultipartContent() == false)
            {
                // Checked before credentials, so a non-multipart request gets 415 even without
                // authorisation.
                return Request.CreateResponse(HttpStatusCode.UnsupportedMediaType);
            }

            var userName = ValidateUserFromBasicAuth(Request);

            await ProcessFileAsync(Request.Content, path, userName);

            return Request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// POST to delete a file
        /// </summary>
        /// <param name="path">relative path, i.e. /App_Code/myclass.cs</param>
        [HttpPost]
        public HttpResponseMessage DeleteFile(string path)
        {
            var userName = ValidateUserFromBasicAuth(Request);

            string filePath = MapSitePath(path);

            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
                // Clients are notified only when a file was actually removed; a missing file still
                // returns 200.
                _hub.Clients.All.clientDeleteReceived(path, userName);
            }

            return Request.CreateResponse(HttpStatusCode.OK);
        }

        /// <summary>
        /// GET to retrieve a file
        /// </summary>
        /// <param name="path">relative path, i.e. /App_Code/myclass.cs</param>
        [HttpGet]
        public HttpResponseMessage GetFile(string path)
        {
            ValidateUserFromBasicAuth(Request);

            string filePath = MapSitePath(path);

            if (System.IO.File.Exists(filePath))
            {
                HttpResponseMessage result = Request.CreateResponse(HttpStatusCode.OK);
                // FileShare.Read lets other readers open the file while it is streamed back.
                var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read) { Position = 0 };
                result.Content = new StreamContent(stream);
                result.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                return result;
            }

            return Request.CreateResponse(HttpStatusCode.NotFound);
        }

        private async Task ProcessFileAsync(HttpContent content, string path, string user)
        {
            var provider = await content.ReadAsMultipartAsync();
            // Zero parts or several parts are refused, because the path names a single target
            // file.
            if (provider.Contents.Count != 1)
            {
                throw new ArgumentException("This method only works with a single file at a time");
            }

            using (var fileContent = await provider.Contents.First().ReadAsStreamAsync())
            {
                string filePath = MapSitePath(path);

                //Ensure the folder directories exist
                var dirPath = System.IO.Path.GetDirectoryName(filePath);
                // Creates missing parent folders so a file can be posted into a folder that does
                // not exist yet.
                if (dirPath != null && System.IO.Directory.Exists(dirPath) == false)
                {
                    System.IO.Directory.CreateDirectory(dirPath);
                }

                lock (Locker)
                {
                    //Overwrite any changed code
                    using (var fileStream = System.IO.File.Create(filePath, (int)fileContent.Length))
                    {
                        // The whole upload is buffered into one array sized from the stream's
                        // Length, then written to the newly created file, replacing any earlier
                        // content.
                        var fileContentBytes = new byte[fileContent.Length];
                        fileContent.Read(fileContentBytes, 0, fileContentBytes.Length);
                        fileStream.Write(fileContentBytes, 0, fileContentBytes.Length);
                    }

                    // Broadcast inside the lock, so clients receive updates in the same order the
                    // writes happened.
                    _hub.Clients.All.clientUpdateReceived(path, user);
                }
            }
        }

        private static string MapSitePath(string path)
        {
            var root = System.IO.Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            // The trailing separator stops prefix matches on sibling folders: with root C:\site\,
            // the path C:\site2\a.cs fails StartsWith, but it would pass against C:\site.
            if (root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) == false)
            {
                root += System.IO.Path.DirectorySeparatorChar;
            }

            // GetFullPath collapses any '..' segments, so a path that climbs out of the base
            // directory fails the check below and returns 400.
            var filePath = System.IO.Path.GetFullPath(Umbraco.Core.IO.IOHelper.MapPath(path));
            if (filePath.StartsWith(root, StringComparison.OrdinalIgnoreCase) == false)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest);
            }

            return filePath;
        }

        private string ValidateUserFromBasicAuth(HttpRequestMessage request)
        {
            // Validate provided User credentials
            if (request.Headers?.Authorization?.Scheme == null)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            // Scheme comparison ignores case, so 'basic' is accepted; a missing header or any
            // other scheme gets 403.
            if (string.Equals("Basic", request.Headers.Authorization.Scheme, StringComparison.OrdinalIgnoreCase) == false)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            var parameter = request.Headers.Authorization.Parameter.Trim();
            var encoding = Encoding.GetEncoding("iso-8859-1");
            // The parameter is base64 of 'user:password', read as ISO-8859-1 text.
            var credentialBytes = Convert.FromBase64String(parameter);
            var credentialsStrings = encoding.GetString(credentialBytes);
            // Split at the first colon only, so the password may contain colons: 'ann:a:b' gives
            // user 'ann' and password 'a:b'.
            var separatorIndex = credentialsStrings.IndexOf(':');
            if (separatorIndex < 0)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            var userName = credentialsStrings.Substring(0, separatorIndex);
            var password = credentialsStrings.Substring(separatorIndex + 1);

            // The returned user name is sent to clients in broadcasts to say who changed the file.
            if (Security.ValidateBackOfficeCredentials(userName, password))
            {
                return userName;
            }

            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }
    }
}
