// Stand-in host launcher: one request of the listener, as the ASP.NET runtime sees it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Umbraco.Host
{
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly RequestData _request;
        private readonly string _path;
        private readonly string _query;
        private readonly MemoryStream _output = new MemoryStream();
        private readonly List<string> _headerNames = new List<string>();
        private readonly List<string> _headerValues = new List<string>();
        private readonly ManualResetEvent _ended = new ManualResetEvent(false);
        private int _status = 200;
        private string _statusDescription;

        public WorkerRequest(RequestData request)
            : base(string.Empty, string.Empty, TextWriter.Null)
        {
            _request = request;
            var queryStart = request.RawUrl.IndexOf('?');
            _path = Uri.UnescapeDataString(queryStart < 0 ? request.RawUrl : request.RawUrl.Substring(0, queryStart));
            _query = queryStart < 0 ? string.Empty : request.RawUrl.Substring(queryStart + 1);
        }

        public ResponseData WaitForResponse()
        {
            _ended.WaitOne();
            return new ResponseData
            {
                Status = _status,
                StatusDescription = _statusDescription,
                HeaderNames = _headerNames.ToArray(),
                HeaderValues = _headerValues.ToArray(),
                Body = _output.ToArray()
            };
        }

        public override string GetHttpVerbName() => _request.Method;

        public override string GetHttpVersion() => _request.Protocol;

        public override string GetRawUrl() => _request.RawUrl;

        public override string GetUriPath() => _path;

        public override string GetFilePath() => _path;

        public override string GetPathInfo() => string.Empty;

        public override string GetQueryString() => _query;

        public override byte[] GetQueryStringRawBytes() => Encoding.UTF8.GetBytes(_query);

        public override string GetFilePathTranslated() => MapPath(_path);

        public override string GetRemoteAddress() => _request.RemoteAddress;

        public override int GetRemotePort() => _request.RemotePort;

        public override string GetLocalAddress() => _request.LocalAddress;

        public override int GetLocalPort() => _request.LocalPort;

        public override string GetServerName() => _request.LocalAddress;

        /// <summary>
        /// The server listens on plain HTTP behind the platform's front end, which ends TLS: a request that the front
        /// end took over HTTPS (it says so in <c>X-Forwarded-Proto</c>) is a secure one.
        /// </summary>
        public override bool IsSecure() => string.Equals(GetHeader("X-Forwarded-Proto"), "https", StringComparison.OrdinalIgnoreCase);

        public override string GetKnownRequestHeader(int index)
        {
            // the listener has read the whole body (a chunked one decoded): the runtime reads as many bytes as its length
            if (index == HeaderContentLength && _request.Body.Length > 0)
                return _request.Body.Length.ToString();
            if (index == HeaderTransferEncoding)
                return null;
            return GetHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name) => GetHeader(name);

        public override string[][] GetUnknownRequestHeaders()
        {
            var headers = new List<string[]>();
            for (var i = 0; i < _request.HeaderNames.Length; i++)
            {
                if (GetKnownRequestHeaderIndex(_request.HeaderNames[i]) < 0)
                    headers.Add(new[] { _request.HeaderNames[i], _request.HeaderValues[i] });
            }

            return headers.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() => _request.Body;

        public override int GetPreloadedEntityBodyLength() => _request.Body.Length;

        public override bool IsEntireEntityBodyIsPreloaded() => true;

        public override int ReadEntityBody(byte[] buffer, int size) => 0;

        public override void SendStatus(int statusCode, string statusDescription)
        {
            _status = statusCode;
            _statusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
            => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);

        public override void SendUnknownResponseHeader(string name, string value)
        {
            _headerNames.Add(name);
            _headerValues.Add(value);
        }

        public override void SendResponseFromMemory(byte[] data, int length) => _output.Write(data, 0, length);

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
                SendFromStream(file, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
            => throw new NotSupportedException("Sending a response from a file handle is not supported.");

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest() => _ended.Set();

        private void SendFromStream(Stream stream, long offset, long length)
        {
            if (length < 0)
                length = stream.Length - offset;
            stream.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[64 * 1024];
            while (length > 0)
            {
                var read = stream.Read(buffer, 0, (int) Math.Min(buffer.Length, length));
                if (read <= 0)
                    break;
                _output.Write(buffer, 0, read);
                length -= read;
            }
        }

        private string GetHeader(string name)
        {
            for (var i = 0; i < _request.HeaderNames.Length; i++)
            {
                if (string.Equals(_request.HeaderNames[i], name, StringComparison.OrdinalIgnoreCase))
                    return _request.HeaderValues[i];
            }

            return null;
        }
    }
}
