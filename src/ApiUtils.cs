/*
 * Defines an abstraction of an HTTP request and its response, shaped like the framework's
 * HttpWebRequest and HttpWebResponse, with the request stream and the response fetched through the
 * Begin/End asynchronous pattern.
 */
using System;
using System.IO;
using System.Net;

namespace TalneNix
{
    public interface IHttpWebResponse : IDisposable
    {
        Stream GetResponseStream();
    }

    public interface IHttpWebRequest
    {
        string Method { get; set; }
        bool KeepAlive { get; set; }
        System.Version ProtocolVersion { get; set; }
        ServicePoint ServicePoint { get; }
        Uri RequestUri { get; }
        bool Pipelined { get; set; }
        string ContentType { get; set; }
        string UserAgent { get; set; }
        void Abort();
        IAsyncResult BeginGetResponse(AsyncCallback cb, object state);
        IAsyncResult BeginGetRequestStream(AsyncCallback cb, object state);
        Stream EndGetRequestStream(IAsyncResult res);
        /// <summary>
        /// Takes the IAsyncResult from BeginGetResponse and returns the response as the disposable
        /// wrapper interface.
        /// </summary>
        IHttpWebResponse EndGetResponse(IAsyncResult res);
    }
}
