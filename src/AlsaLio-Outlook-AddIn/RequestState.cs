/*
 * Holds what one API request needs across its asynchronous steps: the HTTP request set up as a
 * keep-alive form-encoded POST, the body text, a read buffer, the collected response text and a
 * retry count. RequestManager drives it, reading Request, ReadBuffer and ResponseStream, appending
 * to ResponseData and calling Reset before each retry. ResponseCode, ResponseStatus and
 * ResponseMessage parse the body as XML on first use and cache what they find. Success judges that
 * result by action. RegisterTimeoutHandler ties a thread-pool timeout to the call that is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace TalneNix
{
    class RequestState : IRequestState
    {
        /// <summary>
        /// 20480 bytes per read.
        /// </summary>
        private const int BUFFER_SIZE = 1024 * 20;
        /// <summary>
        /// Compared with the count of resets; DoRetry turns false after the third reset.
        /// </summary>
        private const int MAX_RETRIES = 3;

        private IHttpWebRequest _Request;
        private string _RequestData;
        private IHttpWebResponse _Response;
        private StringBuilder _ResponseData;
        private Microsoft.Office.Interop.Outlook.MailItem _Mail;
        private IApiAction _Action;
        private int _Retry;
        private string _FailReason;

        /// <summary>
        /// Cached parse results; while _ResponseCode is null the body counts as unparsed, and the
        /// next read tries again.
        /// </summary>
        private string _ResponseCode;
        private string _ResponseStatus;
        private string _ResponseSuccessMessage;

        public RequestState(IHttpWebRequest request, IApiAction action, HttpArguments post = null, Microsoft.Office.Interop.Outlook.MailItem mail = null)
        {
            _Request = request;
            _Request.KeepAlive = true;
            _Request.Pipelined = true;
            _Request.ProtocolVersion = HttpVersion.Version11;
            _Request.Method = "POST";
            _Request.ContentType = "application/x-www-form-urlencoded";
            _Request.UserAgent = "stoa";
            // Turns off the Expect: 100-continue handshake, so the body goes out without waiting
            // for the server's go-ahead.
            _Request.ServicePoint.Expect100Continue = false;
            // An empty body here is what RequestManager.issue reads as a request without a body.
            _RequestData = post != null ? post.ToString() : "";
            _ReadBuffer = new Byte[BUFFER_SIZE];
            _ResponseData = new StringBuilder();
            _Mail = mail;
            _Action = action;
            _Retry = 0;
        }

        /// <summary>
        /// Keeps RequestData, Mail, Action and the read buffer, so the retry sends the same body
        /// for the same action.
        /// </summary>
        public void Reset()
        {
            _Request.Abort();
            // An aborted request can't be sent again: the retry goes out on a new one like it.
            IHttpWebRequest aborted = _Request;
            _Request = new HttpWebRequestWrap((HttpWebRequest)WebRequest.Create(aborted.RequestUri));
            _Request.KeepAlive = aborted.KeepAlive;
            _Request.Pipelined = aborted.Pipelined;
            _Request.ProtocolVersion = aborted.ProtocolVersion;
            _Request.Method = aborted.Method;
            _Request.ContentType = aborted.ContentType;
            _Request.UserAgent = aborted.UserAgent;
            _Response = null;
            _ResponseStream = null;
            // Drops any partial body read before the failure, so the retry starts from an empty
            // text.
            _ResponseData.Clear();
            _Retry++;
        }

        public Microsoft.Office.Interop.Outlook.MailItem Mail
        {
            get
            {
                return _Mail;
            }
        }

        public IApiAction Action
        {
            get
            {
                return _Action;
            }
        }

        public IHttpWebRequest Request
        {
            get
            {
                return _Request;
            }
        }

        public string RequestData
        {
            get
            {
                return _RequestData;
            }
        }

        public StringBuilder ResponseData
        {
            get
            {
                return _ResponseData;
            }
        }

        public byte[] ReadBuffer
        {
            get
            {
                return _ReadBuffer;
            }
        }

        public int BufferSize
        {
            get
            {
                return BUFFER_SIZE;
            }
        }

        public bool DoRetry
        {
            get
            {
                // Counts resets, not sends: counts 0, 1 and 2 allow a retry, and 3 stops retrying.
                return _Retry < MAX_RETRIES;
            }
        }

        public IHttpWebResponse Response
        {
            set
            {
                _Response = value;
            }
            get
            {
                return _Response;
            }
        }

        public int Timeout
        {
            get
            {
                return Config.Instance.HTTPTimeout * 1000; // config is in seconds, but method needs ms
            }
        }

        private System.IO.Stream _ResponseStream;
        public Stream ResponseStream
        {
            get
            {
                // Fetched once from Response and then reused; Reset sets it back to null, so the
                // next response's stream is fetched.
                if(this._ResponseStream == null)
                {
                    this._ResponseStream = this._Response.GetResponseStream();
                }

                return this._ResponseStream;
            }
        }

        public bool Success
        {
            get
            {
                // For CheckListed, only code 200 together with one of six known messages counts as
                // success; both the allow/block and the white/black wordings are accepted.
                if(Action.Id == ApiAction.ActionId.CheckListed)
                {
                    return ResponseCode == "200" && new String[]{ "Address is not in Allow List or Block List",
                                                                        "Block List entry exists",
                                                                        "Allow List entry exists",
                                                                        "Address is not in Whitelist or Blacklist",
                                                                        "Blacklist entry exists",
                                                                        "Whitelist entry exists"}
                    .Contains(ResponseMessage);
                }
                else
                {
                    // Other actions count codes 501 and 502 as success, as well as 200.
                    return ResponseCode == "200" || ResponseCode == "501" || ResponseCode == "502";
                }
            }
        }

        public string ResponseCode
        {
            get
            {
                // Each of the three parsed properties calls _ParseResult, which only parses while
                // no code is cached.
                return _ParseResult()[0];
            }
        }

        public string ResponseStatus
        {
            get
            {
                return _ParseResult()[1];
            }
        }

        public string ResponseMessage
        {
            get
            {
                return _ParseResult()[2];
            }
        }

        public string FailReason
        {
            get
            {
                return _FailReason;
            }
            set
            {
                _FailReason = value;
            }
        }

        private string[] _ParseResult()
        {
            // An empty body or an XmlException leaves all three values null, so a later call
            // parses again.
            if (ResponseData != null && _ResponseCode == null)
            {
                string responseString = ResponseData.ToString();

                if (responseString != "")
                {
                    try
                    {
                        using (XmlReader xmlResult = XmlReader.Create(new System.IO.StringReader(responseString)))
                        {
                            // The first two attributes of the first Response element, in document
                            // order, become code and status; the text of the next success element
                            // becomes the message.
                            xmlResult.ReadToFollowing("Response");
                            xmlResult.MoveToFirstAttribute();
                            _ResponseCode = xmlResult.Value;
                            xmlResult.MoveToNextAttribute();
                            _ResponseStatus = xmlResult.Value;

                            xmlResult.ReadToFollowing("success");
                            _ResponseSuccessMessage = xmlResult.ReadElementString();
                        }
                    }
                    catch (XmlException)
                    {

                    }
                }
            }

            return new string[] { _ResponseCode, _ResponseStatus, _ResponseSuccessMessage };
        }

        private RegisteredWaitHandle _TimeoutWaitHandle;
        private IAsyncResult _CallResult;
        private byte[] _ReadBuffer;

        public void RegisterTimeoutHandler(IAsyncResult res, WaitOrTimerCallback cb)
        {
            // Locks on this instance so that dropping the old timeout and registering the new one
            // happen as one step.
            lock (this)
            {
                // A call that has ended needs no timeout, and its callback may have registered the next call's by now.
                if (res.IsCompleted)
                {
                    return;
                }
                // Only one timeout is kept: the previous call's registration is dropped first.
                this.UnregisterTimeoutHandler();
                _CallResult = res;
                // Runs once: after Timeout milliseconds without a signal, cb gets this state and
                // timedOut true.
                _TimeoutWaitHandle = ThreadPool.RegisterWaitForSingleObject(_CallResult.AsyncWaitHandle, cb, this, Timeout, true);
            }
        }

        public void UnregisterTimeoutHandler()
        {
            // Does nothing when no timeout is registered, so calling it twice is harmless.
            if(_TimeoutWaitHandle != null)
            {
                _TimeoutWaitHandle.Unregister(_CallResult.AsyncWaitHandle);
                _TimeoutWaitHandle = null;
            }
        }
    }
}
