/*
 * Drives each request through an asynchronous chain. issue starts either the response fetch or,
 * when there is body data, a request-stream write that then starts the fetch. The response
 * callback begins reading, and the read callback keeps reading until the stream is drained, then
 * calls the response handler. After every begin call a timeout is registered on the request state,
 * and when it expires the request is aborted. Any exception goes to one error path, which resets
 * the state and reissues it while retries remain, or else records the failure and triggers the
 * done report.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;

namespace TalneNix
{
    class RequestManager
    {
        private EventHandler _ResponseHandler;
        private IReporting _Reporting;

        public RequestManager(EventHandler responseHandler, IReporting reporting)
        {
            _ResponseHandler = responseHandler;
            _Reporting = reporting;
            // Added to the process-wide ServicePointManager, so it applies to every HttpWebRequest
            // in the process; a certificate is accepted only when no SSL policy errors were found.
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Stoa sets its own handler here after construction; it must be in place before any read
        /// completes, since _ReadCallBack calls it directly.
        /// </summary>
        public EventHandler ResponseHandle
        {
            set
            {
                this._ResponseHandler = value;
            }
        }

        public void issue(IRequestState requestState)
        {
            IHttpWebRequest request = requestState.Request;
            try
            {
                IAsyncResult result;

                // RequestState sets an empty RequestData when there are no post arguments, and
                // such a request skips the body write.
                if (requestState.RequestData == "")
                {
                    result = request.BeginGetResponse(_ResponseCb, requestState);
                }
                else
                {
                    result = request.BeginGetRequestStream(_GetReqStreamCb, requestState);
                }

                // Registered after the begin call; if the call has already finished,
                // RegisterTimeoutHandler ignores it.
                requestState.RegisterTimeoutHandler(result, _TimeoutCallback);
            }
            catch(Exception e)
            {
                // Errors thrown at once by a begin call take the same retry path as errors raised
                // in the callbacks.
                _HandleCommunicationError(requestState, e.Message);
            }
        }

        private void _GetReqStreamCb(IAsyncResult asyncResult)
        {
            IRequestState requestState = (IRequestState)asyncResult.AsyncState;
            try
            {
                IHttpWebRequest request = requestState.Request;

                Stream stream = request.EndGetRequestStream(asyncResult);

                byte[] byteArray = Encoding.UTF8.GetBytes(requestState.RequestData);

                stream.Write(byteArray, 0, byteArray.Length);
                // The request stream has to be closed before the response is requested, or the
                // body is not complete.
                stream.Close();

                IAsyncResult result = request.BeginGetResponse(_ResponseCb, requestState);

                requestState.RegisterTimeoutHandler(result, _TimeoutCallback);
            }
            catch(Exception e)
            {
                _HandleCommunicationError(requestState, e.Message);
            }
        }

        private void _ResponseCb(IAsyncResult asyncResult)
        {
            IRequestState requestState = (IRequestState)asyncResult.AsyncState;

            try
            {
                IHttpWebRequest request = requestState.Request;

                requestState.Response = request.EndGetResponse(asyncResult);

                // Each read fills the state's own buffer, at most BufferSize bytes at a time.
                IAsyncResult result = requestState.ResponseStream.BeginRead(requestState.ReadBuffer, 0, requestState.BufferSize, _ReadCallBack, requestState);

                requestState.RegisterTimeoutHandler(result, _TimeoutCallback);
            }
            catch(Exception e)
            {
                _HandleCommunicationError(requestState, e.Message);
            }
        }

        private void _ReadCallBack(IAsyncResult asyncResult)
        {
            IRequestState requestState = (IRequestState)asyncResult.AsyncState;

            try { 
                int bytesRead = requestState.ResponseStream.EndRead(asyncResult);
                if (bytesRead > 0)
                {
                    // Chunks pile up in ResponseData, which RequestState parses as XML once the
                    // body is complete.
                    requestState.ResponseData.Append(Encoding.UTF8.GetString(requestState.ReadBuffer, 0, bytesRead));

                    IAsyncResult result = requestState.ResponseStream.BeginRead(requestState.ReadBuffer, 0, requestState.BufferSize, _ReadCallBack, requestState);

                    requestState.RegisterTimeoutHandler(result, _TimeoutCallback);
                }
                else
                {
                    // A zero-byte read marks the end of the body. The stream is closed and the
                    // timeout dropped before the handler runs, so the handler sees a finished
                    // state.
                    ResponseEventArgs e = new ResponseEventArgs();

                    requestState.ResponseStream.Close();
                    requestState.UnregisterTimeoutHandler();

                    e.requestState = requestState;
                    _ResponseHandler(requestState, e);
                }
            }
            catch(Exception e)
            {
                _HandleCommunicationError(requestState, e.Message);
            }
        }

        private void _TimeoutCallback(Object state, bool timedOut)
        {
            // The callback also runs with timedOut false when the pending call signals first, and
            // then nothing is done.
            if (timedOut)
            {
                // Aborting ends the pending call with an error, which its callback handles.
                IRequestState requestState = state as IRequestState;
                requestState.Request.Abort();
            }
        }

        private void _HandleCommunicationError(IRequestState requestState, string reason)
        {
            // Reset aborts the old request, builds a new one and counts a retry. With the limit of
            // 3, the first issue and two reissues run, and the third failure is reported.
            requestState.Reset();
            requestState.UnregisterTimeoutHandler();
            if (requestState.DoRetry)
            {
                this.issue(requestState);
            }
            else
            {
                // FailReason is set after the request is marked done but before DoDoneReport, so
                // the report sees the reason.
                _Reporting.DoneRequest(requestState);
                requestState.FailReason = reason;
                _Reporting.DoDoneReport();
            }
        }
    }
}
