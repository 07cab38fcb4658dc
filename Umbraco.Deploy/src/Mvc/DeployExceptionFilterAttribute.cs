/*
 * Turns an unhandled action exception into a 500 response. The body is an HttpError holding a
 * generic message, the exception's message, full type name and stack trace, a nested error for
 * each inner exception, and any custom properties the exception adds itself.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Mvc
{
    public class DeployExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            // Ensure we only send back a 500 message as this is required to let deploy know something went wrong
            var result = CreateHttpError(context.Exception);
            context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, result);
        }

        /// <summary>
        /// Recurses once per inner exception, so a chain of three exceptions yields three HttpError
        /// objects, each nested under the previous one's inner-exception key.
        /// </summary>
        internal static HttpError CreateHttpError(Exception e)
        {
            var result = new HttpError
            {
                Message = "An error has occurred."
            };

            // The top-level Message stays generic; the real text goes under the exception-message
            // key.
            result[HttpErrorKeys.ExceptionMessageKey] = e.Message;
            result[HttpErrorKeys.ExceptionTypeKey] = e.GetType().FullName;
            result[HttpErrorKeys.StackTraceKey] = e.StackTrace;

            if (e.InnerException != null)
            {
                result[HttpErrorKeys.InnerExceptionKey] = CreateHttpError(e.InnerException);
            }

            if (e is IExceptionHasCustomProperties hasCustomProperties)
            {
                hasCustomProperties.AddCustomProperties(result);
            }

            return result;
        }
    }
}
