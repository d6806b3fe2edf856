/*
 * Wraps one request with two flags that ReportList filters on. StartReported is set at creation
 * for single actions and later by ReportStart, and RequestDone stays false until outside code sets
 * it.
 */
using System;

namespace TalneNix
{
    public class ReportState
    {
        private IRequestState _Request;
        private bool _StartReported;
        private bool _RequestDone;

        public ReportState(IRequestState request)
        {
            _Request = request;
            _StartReported = _Request.Action.IsSingleAction;
            _RequestDone = false;
        }

        public IRequestState Request
        {
            get
            {
                return _Request;
            }
        }

        public bool StartReported
        {
            get
            {
                return _StartReported;
            }
            set
            {
                _StartReported = value;
            }
        }

        public bool RequestDone
        {
            get
            {
                return _RequestDone;
            }
            set
            {
                _RequestDone = value;
            }
        }

        public string ExtraString
        {
            get
            {
                // A null, empty or whitespace-only fail reason comes back as an empty string, so
                // callers never get null.
                if (!string.IsNullOrWhiteSpace(this.Request.FailReason))
                {
                    return this.Request.FailReason;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// This method only ever sets the flag, so calling it twice has no further effect.
        /// </summary>
        public void ReportStart()
        {
            if(!_StartReported)
            {
                _StartReported = true;
            }
        }
    }
}
