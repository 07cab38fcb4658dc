// Stand-in for the host CMS: marks an API controller as part of the back office.
using System;

namespace Umbraco.Web.WebApi
{
    /// <summary>
    /// Marks a controller as a back-office controller: with a plugin area it is routed under
    /// <c>{umbraco}/backoffice/{area}/...</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class IsBackOfficeAttribute : Attribute
    {
    }
}
