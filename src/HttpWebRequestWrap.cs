/*
 * Exposes an HttpWebRequest through the IHttpWebRequest interface so other code can depend on the
 * interface rather than the concrete class. Each member forwards to the wrapped request. The
 * begin/end pairs follow the standard asynchronous pattern: the request stream is obtained through
 * BeginGetRequestStream and EndGetRequestStream before the response is fetched. EndGetResponse
 * wraps the result in HttpWebResponseWrap, so callers see only interfaces on both sides.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.IO;
using System.Net;

namespace TalneNix
{
    class HttpWebRequestWrap : IHttpWebRequest
    {
        private readonly HttpWebRequest _Request;

        public HttpWebRequestWrap(HttpWebRequest request)
        {
            _Request = request;
        }

        public string Method { get { return _Request.Method; } set { _Request.Method = value; } }

        public bool KeepAlive { get { return _Request.KeepAlive; } set { _Request.KeepAlive = value; } }

        public bool Pipelined { get { return _Request.Pipelined; } set { _Request.Pipelined = value; } }

        public Version ProtocolVersion { get { return _Request.ProtocolVersion; } set { _Request.ProtocolVersion = value; } }

        public string ContentType { get { return _Request.ContentType; } set { _Request.ContentType = value; } }

        public string UserAgent { get { return _Request.UserAgent; } set { _Request.UserAgent = value; } }

        public ServicePoint ServicePoint { get { return _Request.ServicePoint; } }

        public Uri RequestUri { get { return _Request.RequestUri; } }

        public void Abort()
        {
            _Request.Abort();
        }


        public IAsyncResult BeginGetResponse(AsyncCallback cb, object state)
        {
            return _Request.BeginGetResponse(cb, state);
        }


        public IAsyncResult BeginGetRequestStream(AsyncCallback cb, object state)
        {
            return _Request.BeginGetRequestStream(cb, state);
        }


        public Stream EndGetRequestStream(IAsyncResult res)
        {
            return _Request.EndGetRequestStream(res);
        }


        public IHttpWebResponse EndGetResponse(IAsyncResult res)
        {
            // The cast assumes an HTTP response. The wrapper keeps the response behind
            // IHttpWebResponse.
            return new HttpWebResponseWrap((HttpWebResponse)_Request.EndGetResponse(res));
        }
    }
}
