/*
 * Appends the details of a remote API failure to log output: the default rendering is written
 * first, and when the logged object is a RemoteApiException, either its raw remote text or the
 * chain of remote errors, each with type, message and stack trace, is added after it.
 */
using System.IO;
using log4net.ObjectRenderer;
using Umbraco.Deploy.Mvc;

namespace Umbraco.Deploy.Exceptions
{
    public class RemoteApiExceptionRenderer : IObjectRenderer
    {
        private readonly DefaultRenderer _defaultRenderer = new DefaultRenderer();

        public void RenderObject(RendererMap rendererMap, object obj, TextWriter writer)
        {
            _defaultRenderer.RenderObject(rendererMap, obj, writer);

            if (!(obj is RemoteApiException remote))
                return;

            // Raw text takes precedence, so when it is set the Error chain is not written at all.
            if (remote.Text != null)
            {
                writer.WriteLine();
                writer.WriteLine("---> (RemoteApiException) TEXT: {0}", remote.Text);
                return;
            }

            // render the error and each of its inner errors
            for (var e = remote.Error; e != null; e = e.InnerException)
            {
                writer.WriteLine();
                writer.WriteLine("---> (RemoteApiException) {0}: {1}", e.ExceptionType, e.ExceptionMessage);
                writer.WriteLine(e.StackTrace);
            }
        }
    }
}
