// Stand-in for OWIN (the host's middleware pipeline): the application builder that middleware is added to.
namespace Owin
{
    /// <summary>
    /// Builds the middleware pipeline that the host runs on every request.
    /// </summary>
    public interface IAppBuilder
    {
        /// <summary>
        /// Adds a middleware: a <c>Func&lt;IOwinContext, Func&lt;Task&gt;, Task&gt;</c> that gets the context and the next step.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);

        /// <summary>
        /// Creates an empty builder for a branch of the pipeline.
        /// </summary>
        IAppBuilder New();
    }

    /// <summary>
    /// The stages of the host's request pipeline that middleware can be pinned to.
    /// </summary>
    public enum PipelineStage
    {
        Authenticate,
        PostAuthenticate
    }
}
