using System;
using System.Net;

namespace IXVEVO.PdsmqManaged.Core.RestApi
{
    /// <summary>Carries a topic's new HTTP status code.</summary>
    public sealed class StatusChangedEventArgs : EventArgs
    {
        /// <summary>Creates the arguments for <paramref name="statusCode"/>.</summary>
        public StatusChangedEventArgs(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>The status code of the last attempt; 0 when no answer came.</summary>
        public HttpStatusCode StatusCode { get; private set; }
    }
}
