/*
 * Carries the finished request state from RequestManager to its response handler.
 */
using System;

namespace TalneNix
{
    class ResponseEventArgs : EventArgs
    {
        public IRequestState requestState { get; set; }
    }
}
