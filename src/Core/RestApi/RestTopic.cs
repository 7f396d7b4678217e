/*
 * A topic bound to one messages address of its client. Posting checks the client's opt-in and then
 * hands the message to RestClient.PostAsync, which sends it or keeps it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Core.Client;

namespace IXVEVO.PdsmqManaged.Core.RestApi
{
    /// <summary>A topic of the PDS server, posted to through its <see cref="RestClient"/>.</summary>
    internal sealed class RestTopic : AbstractTopic
    {
        private readonly RestClient _client;

        public RestTopic(RestClient client, Uri messagesUri)
        {
            _client = client;
            MessagesUri = messagesUri;
        }

        /// <summary>The topic's messages address.</summary>
        public Uri MessagesUri { get; private set; }

        /// <inheritdoc />
        public override Task<Message> PostMessageAsync(Message message, CancellationToken cancellationToken)
        {
            // Without opt-in, the message is dropped: it is not buffered, no status is reported,
            // and the result is null.
            if (!_client.UserHasOptedIn)
            {
                return Task.FromResult((Message)null);
            }

            return _client.PostAsync(this, message, cancellationToken);
        }
    }
}
