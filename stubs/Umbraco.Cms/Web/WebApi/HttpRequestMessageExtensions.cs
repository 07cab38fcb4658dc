// Stand-in for the host CMS: helpers on Web API requests.
using System.Net;
using System.Net.Http;
using System.Web;
using Umbraco.Core;

namespace Umbraco.Web.WebApi
{
    /// <summary>
    /// Helpers on Web API requests.
    /// </summary>
    public static class HttpRequestMessageExtensions
    {
        /// <summary>
        /// Gets the HTTP context of the request, when it runs in the hosting runtime.
        /// </summary>
        public static Attempt<HttpContextBase> TryGetHttpContext(this HttpRequestMessage request)
        {
            if (request.Properties.TryGetValue("MS_HttpContext", out var value) && value is HttpContextBase httpContext)
                return Attempt.Succeed(httpContext);
            return HttpContext.Current != null
                ? Attempt.Succeed<HttpContextBase>(new HttpContextWrapper(HttpContext.Current))
                : Attempt<HttpContextBase>.Fail();
        }

        /// <summary>
        /// Creates a 400 response carrying the validation errors (<paramref name="model"/>).
        /// </summary>
        public static HttpResponseMessage CreateValidationErrorResponse<T>(this HttpRequestMessage request, T model)
        {
            var response = request.CreateResponse(HttpStatusCode.BadRequest, model);
            response.Headers.Add("X-Status-Reason", "Validation failed");
            return response;
        }

        /// <summary>
        /// Creates the 403 response given to a back-office user who may not do what was asked.
        /// </summary>
        public static HttpResponseMessage CreateUserNoAccessResponse(this HttpRequestMessage request)
        {
            return request.CreateErrorResponse(HttpStatusCode.Forbidden, "The current user has no access to this resource.");
        }
    }
}
