using System;
using System.Collections.Generic;
using System.Globalization;

namespace IXVEVO.PdsmqManaged.Core.Serialization
{
    /// <summary>
    /// Serializes messages with the common pairs and, when managing sessions, the session id and
    /// sequence number, opening and expiring sessions as messages come.
    /// </summary>
    public abstract class AbstractSerializer
    {
        private const string KeySessionId = "session_id";
        private const string KeySequence = "sequence";

        private readonly PdsmqDictionary _commonKvps = new PdsmqDictionary();

        private string _sessionId;
        private int _sequence;
        private DateTime _lastMessageTime;

        /// <summary>Creates a serializer that manages sessions when <paramref name="manageSessionId"/> is true.</summary>
        protected AbstractSerializer(bool manageSessionId)
        {
            ManageSessionId = manageSessionId;
            SessionTimeout = TimeSpan.FromMinutes(30);
        }

        /// <summary>Occurs when a session opens, expires or is stopped.</summary>
        public event EventHandler<SessionStateChangedEventArgs> SessionStateChanged;

        /// <summary>True when messages carry a session id and sequence number.</summary>
        public bool ManageSessionId { get; private set; }

        /// <summary>A message this long after the previous one expires the session.</summary>
        internal TimeSpan SessionTimeout { get; set; }

        /// <summary>Adds a pair that every message carries.</summary>
        public void AddCommonKvp(string key, string value)
        {
            _commonKvps[key] = value;
        }

        /// <summary>Stops the open session, so the next message opens a new one.</summary>
        public void RefreshSessionId(SessionStateRefreshActions action)
        {
            if (_sessionId != null)
            {
                _sessionId = null;
                OnSessionStateChanged(SessionStateChangedEventArgs.StateChangeType.SessionStopped);
            }
        }

        /// <summary>Serializes <paramref name="data"/> with the common and session pairs.</summary>
        public abstract string Serialize(IDictionary<string, string> data);

        /// <summary>
        /// Returns the pairs to serialize: the common pairs, then <paramref name="data"/>, then the
        /// session pairs.
        /// </summary>
        protected PdsmqDictionary GetPairs(IDictionary<string, string> data)
        {
            var pairs = new PdsmqDictionary(_commonKvps);
            foreach (var pair in data)
            {
                pairs[pair.Key] = pair.Value;
            }

            if (ManageSessionId)
            {
                var now = DateTime.UtcNow;
                if (_sessionId != null && now - _lastMessageTime > SessionTimeout)
                {
                    _sessionId = null;
                    OnSessionStateChanged(SessionStateChangedEventArgs.StateChangeType.SessionExpired);
                }

                if (_sessionId == null)
                {
                    _sessionId = Guid.NewGuid().ToString();
                    _sequence = 0;
                    OnSessionStateChanged(SessionStateChangedEventArgs.StateChangeType.SessionActivated);
                }

                _lastMessageTime = now;
                pairs[KeySessionId] = _sessionId;
                pairs[KeySequence] = (++_sequence).ToString(CultureInfo.InvariantCulture);
            }

            return pairs;
        }

        private void OnSessionStateChanged(SessionStateChangedEventArgs.StateChangeType changeType)
        {
            SessionStateChanged?.Invoke(this, new SessionStateChangedEventArgs(changeType));
        }
    }
}
