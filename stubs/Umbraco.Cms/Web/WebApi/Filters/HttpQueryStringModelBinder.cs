// Stand-in for the host CMS: binds a FormDataCollection parameter to the request's query string.
using System.Net.Http.Formatting;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace Umbraco.Web.WebApi.Filters
{
    /// <summary>
    /// Binds a <see cref="FormDataCollection"/> parameter to all the query strings of the request.
    /// </summary>
    public class HttpQueryStringModelBinder : IModelBinder
    {
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            if (bindingContext.ModelType != typeof(FormDataCollection))
                return false;

            bindingContext.Model = new FormDataCollection(actionContext.Request.RequestUri);
            return true;
        }
    }
}
