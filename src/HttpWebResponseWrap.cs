/*
 * Adapts an HttpWebResponse to the IHttpWebResponse interface by passing the response stream and
 * disposal straight through to the wrapped response.
 */
using System.IO;
using System.Net;

namespace TalneNix
{
    class HttpWebResponseWrap : IHttpWebResponse
    {
        private readonly HttpWebResponse _Response;

        public HttpWebResponseWrap(HttpWebResponse response)
        {
            _Response = response;
        }

        public Stream GetResponseStream()
        {
            return _Response.GetResponseStream();
        }

        public void Dispose()
        {
            _Response.Dispose();
        }
    }
}
