// Stand-in for OWIN (the host's middleware pipeline): the extension methods the add-on calls on the builder.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.OAuth;

namespace Owin
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Adds bearer-token authentication: the token of the "Authorization: Bearer ..." header goes through the
        /// provider's OnRequestToken, then the access token provider's OnReceive; a ticket that it sets and that has
        /// not expired becomes the request's user.
        /// </summary>
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            return app.Use(new Func<IOwinContext, Func<Task>, Task>(async (context, next) =>
            {
                await OAuthBearerAuthenticationHandler.AuthenticateAsync(context, options);
                await next();
            }));
        }

        /// <summary>
        /// Runs the branch built by <paramref name="configuration"/> for requests whose path starts with
        /// <paramref name="pathMatch"/>; the matched part moves from Path to PathBase.
        /// </summary>
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var match = new PathString(pathMatch.TrimEnd('/'));
            var branchBuilder = app.New();
            configuration(branchBuilder);
            // a branch that nothing answers ends with 404, as it does not go back to the main pipeline
            var branch = ((Microsoft.Owin.Builder.AppBuilder) branchBuilder).Build(context =>
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            });
            return app.Use(new Func<IOwinContext, Func<Task>, Task>(async (context, next) =>
            {
                if (!context.Request.Path.StartsWithSegments(match, out var remaining))
                {
                    await next();
                    return;
                }

                var pathBase = context.Request.PathBase;
                var path = context.Request.Path;
                context.Request.PathBase = pathBase.Add(match);
                context.Request.Path = remaining;
                try
                {
                    await branch(context);
                }
                finally
                {
                    context.Request.PathBase = pathBase;
                    context.Request.Path = path;
                }
            }));
        }

        /// <summary>
        /// Adds the CORS headers that the policy allows to every response, and answers preflight requests.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use(new Func<IOwinContext, Func<Task>, Task>((context, next) =>
            {
                var origin = context.Request.Headers["Origin"];
                if (string.IsNullOrEmpty(origin) || !options.AllowAnyOrigin)
                    return next();

                context.Response.Headers["Access-Control-Allow-Origin"] = origin;
                context.Response.Headers["Access-Control-Allow-Credentials"] = "true";
                if (!string.Equals(context.Request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(context.Request.Headers["Access-Control-Request-Method"]))
                    return next();

                // preflight: answer here, the request goes no further
                context.Response.Headers["Access-Control-Allow-Methods"] = context.Request.Headers["Access-Control-Request-Method"];
                var headers = context.Request.Headers["Access-Control-Request-Headers"];
                if (!string.IsNullOrEmpty(headers))
                    context.Response.Headers["Access-Control-Allow-Headers"] = headers;
                context.Response.StatusCode = 200;
                return Task.FromResult(0);
            }));
        }
    }
}
