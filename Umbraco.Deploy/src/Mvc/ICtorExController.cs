using System;
using System.Web.Http;
using System.Web.Mvc;

namespace Umbraco.Deploy.Mvc
{
    /// <summary>
    /// Represents an mvc or webapi controller that failed to instanciate and needs to respond with
    /// a specified exception constructor. Useful to ensure error pages are not cached.
    /// </summary>
    internal interface ICtorExController
    {
        /// <summary>
        /// Gets the ctor exception.
        /// </summary>
        Exception CtorEx { get; }
    }
}
