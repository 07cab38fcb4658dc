// Stand-in for the host CMS: hands a request of the host to the API controllers (Web API) and writes back the
// answer.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using Umbraco.Core.Composing;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Runs Web API in the host's request: the request is turned into a message, sent through an
    /// <see cref="HttpServer"/>, and the response is written to the host's response. The work runs on the request's
    /// thread, so that the controllers see the request's HttpContext, and within a container scope, so that the
    /// services of lifetime Request live as long as the request.
    /// </summary>
    public class ApiDispatcher : IDisposable
    {
        private readonly HttpConfiguration _configuration;
        private readonly HttpMessageInvoker _invoker;
        private readonly IFactory _factory;

        public ApiDispatcher(HttpConfiguration configuration, IFactory factory)
        {
            _configuration = configuration;
            _factory = factory;
            _invoker = new HttpMessageInvoker(new HttpServer(configuration), true);
        }

        /// <summary>
        /// Answers the request if one of the API routes matches it; returns false otherwise.
        /// </summary>
        public bool TryDispatch(HttpContext httpContext)
        {
            using (var request = CreateRequest(httpContext))
            {
                if (_configuration.Routes.GetRouteData(request) == null)
                    return false;

                using (_factory.BeginScope())
                using (var response = RunOnThisThread(() => _invoker.SendAsync(request, CancellationToken.None)))
                    WriteResponse(httpContext, response);
                return true;
            }
        }

        public void Dispose() => _invoker.Dispose();

        private HttpRequestMessage CreateRequest(HttpContext httpContext)
        {
            var source = httpContext.Request;
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);

            // the body is read here, so that reading it in the controllers completes at once, on this thread
            var body = new MemoryStream();
            source.InputStream.CopyTo(body);
            request.Content = new ByteArrayContent(body.ToArray());

            foreach (string name in source.Headers)
            {
                var values = source.Headers.GetValues(name);
                if (!request.Headers.TryAddWithoutValidation(name, values))
                    request.Content.Headers.TryAddWithoutValidation(name, values);
            }

            request.Properties["MS_HttpContext"] = new HttpContextWrapper(httpContext);
            request.SetRequestContext(new HttpRequestContext
            {
                Configuration = _configuration,
                Principal = httpContext.User,
                IsLocal = source.IsLocal,
                IncludeErrorDetail = _configuration.IncludeErrorDetailPolicy == IncludeErrorDetailPolicy.Always
                    || (_configuration.IncludeErrorDetailPolicy != IncludeErrorDetailPolicy.Never && source.IsLocal),
                VirtualPathRoot = source.ApplicationPath,
                Url = new UrlHelper(request)
            });
            return request;
        }

        private static void WriteResponse(HttpContext httpContext, HttpResponseMessage response)
        {
            var target = httpContext.Response;
            target.StatusCode = (int) response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
                target.StatusDescription = response.ReasonPhrase;

            foreach (var header in response.Headers)
                target.AddHeader(header.Key, string.Join(", ", header.Value));

            if (response.Content == null)
                return;

            foreach (var header in response.Content.Headers)
            {
                // as the web host appends each value: the last content type set wins
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    target.ContentType = header.Value.Last();
                else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    target.AddHeader(header.Key, string.Join(", ", header.Value));
            }

            var bytes = RunOnThisThread(() => response.Content.ReadAsByteArrayAsync());
            target.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Runs an async operation to its end, running its continuations on this thread.
        /// </summary>
        internal static T RunOnThisThread<T>(Func<Task<T>> operation)
        {
            var previous = SynchronizationContext.Current;
            var context = new SingleThreadSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // The host keeps HttpContext.Current with the thread, outside of the execution context that awaits
            // capture and restore: with the flow suppressed, the continuations run on this thread as they are.
            var flow = ExecutionContext.SuppressFlow();
            try
            {
                var task = operation();
                task.ContinueWith(t => context.Complete(), TaskScheduler.Default);
                context.RunUntilComplete();
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                flow.Undo();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class SingleThreadSynchronizationContext : SynchronizationContext
        {
            private readonly BlockingCollection<Tuple<SendOrPostCallback, object>> _queue = new BlockingCollection<Tuple<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    _queue.Add(Tuple.Create(d, state));
                }
                catch (InvalidOperationException)
                {
                    // completed: run it where it was posted from
                    d(state);
                }
            }

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public void Complete() => _queue.CompleteAdding();

            public void RunUntilComplete()
            {
                foreach (var item in _queue.GetConsumingEnumerable())
                    item.Item1(item.Item2);
            }
        }
    }
}
