/*
 * Turns an EnvironmentBusyException from a Web API action into a 500 response whose HttpError body
 * carries the exception's message, type, stack trace, user name and email.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Exceptions
{
    public class EnvironmentBusyExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
            // Any other exception leaves Response unset, so Web API's usual error handling still
            // applies.
            if (context.Exception is EnvironmentBusyException)
            {
                var ex = context.Exception as EnvironmentBusyException;
                var error = new HttpError();
                error.Add("Message", "An error has occurred.");
                error.Add("ExceptionMessage", ex.Message);
                error.Add("ExceptionType", ex.GetType().FullName);
                error.Add("StackTrace", context.Exception.StackTrace);
                error.Add("UserName", ex.UserName);
                error.Add("UserEmail", ex.UserEmail);

                // Assigning Response here replaces the default error result for this request.
                context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, error);
            }
        }
    }
}
