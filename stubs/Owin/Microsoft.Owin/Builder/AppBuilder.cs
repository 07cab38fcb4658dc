// Stand-in for OWIN (the host's middleware pipeline): the builder that the host fills at start and runs on every
// request.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Builder
{
    /// <summary>
    /// Holds the middleware in the order it was added and composes it into one pipeline.
    /// </summary>
    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            if (middleware is Func<IOwinContext, Func<Task>, Task> func)
            {
                _middleware.Add(func);
                return this;
            }

            throw new NotSupportedException($"Middleware of type {middleware?.GetType().FullName ?? "null"} is not supported by this host.");
        }

        public IAppBuilder New() => new AppBuilder();

        /// <summary>
        /// Composes the middleware: each one gets the next as its continuation, and the last one gets
        /// <paramref name="last"/>, which the host uses to hand the request on to its handlers.
        /// </summary>
        public Func<IOwinContext, Task> Build(Func<IOwinContext, Task> last)
        {
            var pipeline = last;
            for (var i = _middleware.Count - 1; i >= 0; i--)
            {
                var middleware = _middleware[i];
                var next = pipeline;
                pipeline = context => middleware(context, () => next(context));
            }

            return pipeline;
        }
    }
}
