/*
 * Answers the HTTP calls of another environment by handing each one to the CurrentEnvironment.
 * Most actions take a SessionActionModel body, pass it through Validate to reject a missing body,
 * then forward the session id and the model's items. Null lists in a model are replaced by empty
 * ones before they are forwarded. The file actions read and write raw bytes: UploadFiles hands the
 * request stream to the session's files receiver, while GetFileStream and GetFiles stream file
 * contents out through the file type collection. The session-less calls (request length, trees,
 * content summary) take their arguments directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.Entities;
using Umbraco.Deploy.Authentication;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments.Http;
using Umbraco.Deploy.Environments.Http.Formatting.Parsers.AspNet;
using Umbraco.Deploy.Files;
using Umbraco.Deploy.Mvc;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// The API through which another environment works with this one: it answers the calls of a
    /// <see cref="RemoteUmbracoEnvironment"/> by delegating them to the <see cref="CurrentEnvironment"/>.
    /// </summary>
    /// <remarks>
    /// <para>Routed at {umbraco}/BackOffice/Deploy/Environment/{action}, where the bearer token
    /// middleware authenticates the calls signed with the shared API key.</para>
    /// </remarks>
    [PluginController("Deploy")]
    [IsBackOffice]
    [BearerTokenAuthorize]
    [DeployControllerConfiguration]
    [DeployExceptionFilter]
    public class EnvironmentController : UmbracoApiController
    {
        private readonly CurrentEnvironment _environment;
        /// <summary>
        /// File types are keyed by udi entity type; GetFileStream and GetFiles use this collection
        /// to open the streams they send.
        /// </summary>
        private readonly IFileTypeCollection _fileTypes;

        public EnvironmentController(CurrentEnvironment environment, IFileTypeCollection fileTypes)
        {
            _environment = environment;
            _fileTypes = fileTypes;
        }

        #region Session

        [HttpPost]
        public Task BeginSession(SessionActionModel model)
        {
            // Validate returns the model it checked, so the session id can be read from it in the
            // same expression; a null body throws before the environment is called.
            return _environment.BeginSessionAsync(Validate(model).SessionId, CancellationToken.None);
        }

        [HttpPost]
        public Task CompleteSession(SessionActionModel<CompleteInfos> model)
        {
            Validate(model);
            // A null Item1 selects the overload without informations rather than passing null on.
            return model.Item1 == null
                ? _environment.CompleteSessionAsync(model.SessionId, CancellationToken.None)
                : _environment.CompleteSessionAsync(model.SessionId, model.Item1, CancellationToken.None);
        }

        [HttpPost]
        public Task AbortSession(SessionActionModel<FailInfos> model)
        {
            Validate(model);
            return model.Item1 == null
                ? _environment.AbortSessionAsync(model.SessionId, CancellationToken.None)
                : _environment.AbortSessionAsync(model.SessionId, model.Item1, CancellationToken.None);
        }

        /// <summary>
        /// Reports the end of an operation; the flag tells whether the informations report a failure.
        /// </summary>
        [HttpPost]
        public void Report(SessionActionModel<FailInfos, bool> model)
        {
            Validate(model);
            var infos = model.Item1 ?? throw new ArgumentException("Missing informations.", nameof(model));
            // A false flag does not forward the FailInfos as it is. Its work id, item type,
            // environment, counts, duration and metadata are copied into a new CompleteInfos, so
            // the environment gets a completion report.
            if (model.Item2)
                _environment.Report(model.SessionId, infos);
            else
                _environment.Report(model.SessionId, new CompleteInfos(infos.WorkId, infos.WorkItemType, infos.WorkItemEnvironment, infos.WorkCount, infos.ProcessCount, infos.Duration, infos.Metadata));
        }

        #endregion

        #region Artifacts, manifests and packages

        [HttpPost]
        public IArtifact GetArtifact(SessionActionModel<Udi> model)
        {
            return _environment.GetArtifact(Validate(model).SessionId, model.Item1);
        }

        [HttpPost]
        public Package CreatePackage(SessionActionModel<Manifest> model)
        {
            return _environment.CreatePackage(Validate(model).SessionId, model.Item1);
        }

        [HttpPost]
        public void ProcessPackage(SessionActionModel<Package> model)
        {
            _environment.ProcessPackage(Validate(model).SessionId, model.Item1);
        }

        [HttpPost]
        public Manifest CreateManifest(SessionActionModel<List<Udi>, List<string>> model)
        {
            // Both lists default to empty, so a body that omits them still produces a manifest
            // call.
            return _environment.CreateManifest(Validate(model).SessionId, model.Item1 ?? new List<Udi>(), model.Item2 ?? new List<string>());
        }

        [HttpPost]
        public Manifest CreateManifestWithOptions(SessionActionModel<List<UdiWithOptions>, List<string>> model)
        {
            return _environment.CreateManifest(Validate(model).SessionId, model.Item1 ?? new List<UdiWithOptions>(), model.Item2 ?? new List<string>());
        }

        /// <summary>
        /// Creates a manifest for ranges, sent as their udis and their selectors.
        /// </summary>
        [HttpPost]
        public Manifest CreateManifestForRanges(SessionActionModel<List<Udi>, List<string>, List<string>> model)
        {
            Validate(model);
            var udis = model.Item1 ?? new List<Udi>();
            var selectors = model.Item2 ?? new List<string>();
            // Udis and selectors are paired by position. For example, 3 udis with 2 selectors
            // throws here instead of Zip quietly dropping the third udi.
            if (udis.Count != selectors.Count)
                throw new ArgumentException("Each range needs a selector.", nameof(model));
            // Zip pairs the udi at each index with the selector at the same index.
            var ranges = udis.Zip(selectors, (udi, selector) => new UdiRange(udi, selector)).ToList();
            // The third list is the same kind of string list that the other manifest calls take as
            // Item2, and it likewise defaults to empty.
            return _environment.CreateManifest(model.SessionId, ranges, model.Item3 ?? new List<string>());
        }

        /// <summary>
        /// Reviews a manifest and returns it, reviewed.
        /// </summary>
        [HttpPost]
        public Manifest ReviewManifest(SessionActionModel<Manifest> model)
        {
            // The answer is the manifest instance that was handed to the environment, not a newly
            // built one.
            _environment.ReviewManifest(Validate(model).SessionId, model.Item1);
            return model.Item1;
        }

        /// <summary>
        /// Updates a manifest and returns it, updated.
        /// </summary>
        [HttpPost]
        public Manifest UpdateManifest(SessionActionModel<Manifest, List<string>> model)
        {
            // As with ReviewManifest, the manifest instance passed to the environment is the one
            // sent back, and a null string list becomes empty.
            _environment.UpdateManifest(Validate(model).SessionId, model.Item1, model.Item2 ?? new List<string>());
            return model.Item1;
        }

        #endregion

        #region Files

        [HttpPost]
        public Task<long> GetMaxRequestLength()
        {
            // No session or body is needed; the call only forwards to the environment.
            return _environment.GetMaxRequestLengthAsync(CancellationToken.None);
        }

        /// <summary>
        /// Receives a part of the files that the other environment pushes into the session.
        /// </summary>
        [HttpPost]
        public async Task UploadFiles(Guid sessionId, int sequence)
        {
            // The body carries raw file data, so the session id and part sequence arrive as
            // parameters instead of a model. A null result from the session check stops the upload
            // before the stream is read.
            var session = _environment.ValidateSession(sessionId)
                ?? throw new InvalidOperationException("The current work is not a session.");
            var stream = await Request.Content.ReadAsStreamAsync();
            // The receiver gets this part's sequence number along with the stream; an Invalid
            // parser state becomes an exception naming that number.
            var state = await session.FilesReceiver.ReceiveAsync(stream, sequence, CancellationToken.None);
            if (state == ParserState.Invalid)
                throw new InvalidOperationException($"Invalid upload of files (request {sequence}).");
        }

        /// <summary>
        /// Sends the content of a file, or answers 404 if there is no such file.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage GetFileStream(SessionActionModel<StringUdi> model)
        {
            Validate(model);
            // The udi is required; a missing one is an argument error, not a 404.
            var udi = model.Item1 ?? throw new ArgumentException("Missing udi.", nameof(model));
            // An entity type absent from the collection yields a null stream without calling
            // GetStream, so it gets the same 404 as a missing file.
            var stream = _fileTypes.Contains(udi.EntityType) ? _fileTypes[udi.EntityType].GetStream(udi) : null;
            if (stream == null)
                return Request.CreateResponse(HttpStatusCode.NotFound);

            var response = Request.CreateResponse(HttpStatusCode.OK);
            response.Content = new StreamContent(stream);
            // The content is sent as untyped bytes whatever the file type.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return response;
        }

        /// <summary>
        /// Sends the contents of files, as the parts of a multipart content.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage GetFiles(SessionActionModel<List<StringUdi>> model)
        {
            Validate(model);
            var response = Request.CreateResponse(HttpStatusCode.OK);
            // PushFilesContent produces the multipart parts from the file types; a null list gives
            // a response with no files.
            response.Content = new PushFilesContent(_fileTypes, model.Item1 ?? new List<StringUdi>());
            return response;
        }

        #endregion

        #region Ping

        [HttpPost]
        public Task<bool> PingThat(SessionActionModel<Uri> model)
        {
            // Forwards the uri to ping, together with the validated session id.
            return _environment.PingThat(Validate(model).SessionId, model.Item1, CancellationToken.None);
        }

        [HttpPost]
        public Task<bool> PingThis(SessionActionModel model)
        {
            // Only the session id is forwarded.
            return _environment.PingThis(Validate(model).SessionId, CancellationToken.None);
        }

        #endregion

        #region Trees

        [HttpPost]
        public Task<IEnumerable<DocumentEntitySlim>> GetContentTree(int parentId)
        {
            // The tree calls take their arguments directly and check no session.
            return _environment.GetContentTree(parentId, CancellationToken.None);
        }

        [HttpPost]
        public Task<IEnumerable<MediaEntitySlim>> GetMediaTree(int parentId)
        {
            return _environment.GetMediaTree(parentId, CancellationToken.None);
        }

        [HttpPost]
        public Task<IEnumerable<RemoteTreeNode>> GetEntityTree(string entityType, string id)
        {
            // Entity type and id go through unchanged as strings.
            return _environment.GetEntityTree(entityType, id, CancellationToken.None);
        }

        [HttpPost]
        public Task<ContentSummaryModel> GetContentSummaryModel(Guid key, string culture)
        {
            // An empty culture is forwarded as null, so empty and missing mean the same.
            return _environment.GetContentSummaryModel(key, string.IsNullOrEmpty(culture) ? null : culture, CancellationToken.None);
        }

        #endregion

        /// <summary>
        /// Only null is rejected; session ids and items are not checked here and go to the
        /// environment as sent.
        /// </summary>
        private static T Validate<T>(T model)
            where T : SessionActionModel
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model), "Missing request content.");
            return model;
        }
    }
}
