using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Outlook;

namespace TalneNix
{
    public interface IRequestStateFactory
    {
        string Ip { get; }
        int Port { get; }
        string User { get; }
        string Pwd { get; }

        /// <summary>
        /// GET and POST arguments are passed separately because one state may carry both. The mail
        /// item becomes the state's Mail.
        /// </summary>
        IRequestState Create(IApiAction action, HttpArguments get, HttpArguments post, MailItem mail);
    }

    /// <summary>
    /// Contains a request (or group of requests i.e. POST + GET) and potentially the response.
    /// </summary>
    public interface IRequestState
    {
        MailItem Mail { get; }
        IApiAction Action { get; }

        /// <summary>
        /// Necessary for reporting.  Responses were apparently not always received back.
        /// </summary>
        bool DoRetry{get;}

        /// <summary>
        /// If not null, if the request has failed, specifies the reason
        /// why the request failed as it should be reported to the user.
        /// </summary>
        string FailReason { get; set; }

        /// <summary>
        /// The read buffer for the request.
        /// </summary>
        byte[] ReadBuffer { get; }

        /// <summary>
        /// The size of the read buffer for the request.
        /// </summary>
        int BufferSize { get; }

        IHttpWebRequest Request { get; }

        /// <summary>
        /// HTTP POST data to send to original Mail Scanner API for processing.
        /// </summary>
        string RequestData { get; }
        
         /// <summary>
        /// If and when a response is received...
        /// </summary>
        IHttpWebResponse Response { get; set; }

        string ResponseCode { get; }
        /// <summary>
        /// This property is get-only, so response text has to be appended into this one builder
        /// instead of being replaced.
        /// </summary>
        StringBuilder ResponseData { get; }
        string ResponseMessage { get; }
        Stream ResponseStream { get; }
        string ResponseStatus { get; }

        bool Success { get; }
        int Timeout { get; }
        void Reset();

        /// <summary>
        /// Register a callback in the state for timing out, because the 
        /// timeout is often not as reliable as it should be given the
        /// documentation.  
        /// </summary>
        /// <param name="res">The AsyncResult to use for the registration</param>
        /// <param name="cb">The timeout handler delegate</param>
        void RegisterTimeoutHandler(IAsyncResult res, WaitOrTimerCallback cb);

        /// <summary>
        /// Pairs with RegisterTimeoutHandler. It must be called once the request completes, so that
        /// the timeout handler no longer fires for a finished request.
        /// </summary>
        void UnregisterTimeoutHandler();
    }
}
