using System;

namespace IXVEVO.PdsmqManaged.Core.Serialization
{
    /// <summary>Tells how a serializer's session changed.</summary>
    public sealed class SessionStateChangedEventArgs : EventArgs
    {
        /// <summary>The kinds of session change.</summary>
        public enum StateChangeType
        {
            /// <summary>A new session opened.</summary>
            SessionActivated,

            /// <summary>The session timed out.</summary>
            SessionExpired,

            /// <summary>The session was stopped on request.</summary>
            SessionStopped
        }

        /// <summary>Creates the arguments for a <paramref name="changeType"/> change.</summary>
        public SessionStateChangedEventArgs(StateChangeType changeType)
        {
            ChangeType = changeType;
        }

        /// <summary>How the session changed.</summary>
        public StateChangeType ChangeType { get; private set; }
    }
}
