using System;
using System.Threading;
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Core.RestApi.Media;

namespace IXVEVO.PdsmqManaged.Core.Client
{
    /// <summary>A client of the PDS server: binds topics and keeps the messages that could not be sent.</summary>
    public abstract class AbstractClient : IDisposable
    {
        /// <summary>Messages are sent only while this is true.</summary>
        public bool UserHasOptedIn { get; set; }

        /// <summary>Returns the topic <paramref name="topicName"/> of <paramref name="projectId"/>, the same instance for the same names.</summary>
        public abstract AbstractTopic BindTopic(string projectId, string topicName, MessageFormat format);

        /// <summary>Sends the kept messages; true once none is left, false when the timeout passes first.</summary>
        public abstract Task<bool> FlushAsync(int timeoutMsec, CancellationToken cancellationToken);

        /// <summary>Lifts the suspension that a failed send set, and sends the kept messages in the background.</summary>
        public abstract void Resume();

        /// <summary>Releases the client's connections.</summary>
        public abstract void Dispose();
    }
}
