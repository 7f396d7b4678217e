using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Core.RestApi;

namespace IXVEVO.PdsmqManaged.Core.Client
{
    /// <summary>A topic on the PDS server that messages are posted to.</summary>
    public abstract class AbstractTopic
    {
        private HttpStatusCode? _lastStatusCode;

        /// <summary>Occurs when an attempt's HTTP status code differs from the last one.</summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>Posts <paramref name="message"/>; returns the stored message, or null when it was not delivered.</summary>
        public abstract Task<Message> PostMessageAsync(Message message, CancellationToken cancellationToken);

        /// <summary>Records an attempt's status code (0 when no answer came) and raises <see cref="StatusChanged"/> when it changed.</summary>
        internal void ReportStatus(HttpStatusCode statusCode)
        {
            if (_lastStatusCode != statusCode)
            {
                _lastStatusCode = statusCode;
                StatusChanged?.Invoke(this, new StatusChangedEventArgs(statusCode));
            }
        }
    }
}
