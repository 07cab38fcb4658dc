/*
 * A content negotiator that always picks the one JSON formatter it was given, with an
 * application/json content type. It ignores the requested type, the request headers and the
 * candidate formatters.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http.Controllers;
using System;
using IContentNegotiator = System.Net.Http.Formatting.IContentNegotiator;

namespace Umbraco.Deploy.Controllers
{
    internal class JsonContentNegotiator : IContentNegotiator
    {
        private readonly JsonMediaTypeFormatter _jsonFormatter;

        public JsonContentNegotiator(JsonMediaTypeFormatter formatter)
        {
            _jsonFormatter = formatter;
        }

        public ContentNegotiationResult Negotiate(Type type, HttpRequestMessage request, IEnumerable<MediaTypeFormatter> formatters)
        {
            // No negotiation takes place, so a request whose Accept header asks for XML still gets
            // JSON.
            return new ContentNegotiationResult(_jsonFormatter, new MediaTypeHeaderValue("application/json"));
        }
    }
}
