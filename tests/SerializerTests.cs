/*
 * Tests the JSON serializer's session handling: added common pairs, the per-message sequence
 * number and session id, and the SessionStateChanged events raised on activation, refresh and
 * timeout. Each test records the change types raised by one serializer, serializes the same
 * one-pair event, and decodes the output back into a string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using IXVEVO.PdsmqManaged.Core.Serialization;

using Xunit;

using StateChangeType = IXVEVO.PdsmqManaged.Core.Serialization.SessionStateChangedEventArgs.StateChangeType;

namespace IXVEVO.PdsmqManaged.Tests
{
    public class SerializerTests
    {
        /// <summary>
        /// The input holds only the event name, so any other key in the output was added by the
        /// serializer.
        /// </summary>
        private static readonly Dictionary<string, string> Event = new Dictionary<string, string> { { "event", "App.Displayed" } };

        private static Dictionary<string, string> Serialize(AbstractSerializer serializer)
        {
            // Decoding into Dictionary<string, string> also requires every output value, sequence
            // numbers included, to be a JSON string.
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(serializer.Serialize(Event));
        }

        private static JsonSerializer NewSerializer(List<StateChangeType> changes)
        {
            // Passing true turns session handling on; the unmanaged check below shows that false
            // adds no pairs.
            var serializer = new JsonSerializer(true);
            serializer.SessionStateChanged += (sender, e) => changes.Add(e.ChangeType);
            return serializer;
        }

        [Fact]
        public void MessagesCarryCommonAndSessionPairs()
        {
            var changes = new List<StateChangeType>();
            var serializer = NewSerializer(changes);
            serializer.AddCommonKvp("app_id", "app/1.0");

            var first = Serialize(serializer);
            var second = Serialize(serializer);

            Assert.Equal("app/1.0", first["app_id"]);
            Assert.Equal("App.Displayed", first["event"]);
            // The sequence starts at 1 and rises by one per message, while the session id stays
            // the same within a session.
            Assert.Equal("1", first["sequence"]);
            Assert.Equal("2", second["sequence"]);
            Assert.Equal(first["session_id"], second["session_id"]);
            // Only the first message activates a session, so two messages raise just one event.
            Assert.Equal(new[] { StateChangeType.SessionActivated }, changes);

            var unmanaged = Serialize(new JsonSerializer(false));
            Assert.Equal(new[] { "event" }, unmanaged.Keys);
        }

        [Fact]
        public void RefreshStopsTheSessionAndTheNextMessageOpensAnother()
        {
            var changes = new List<StateChangeType>();
            var serializer = NewSerializer(changes);
            var first = Serialize(serializer);

            // Refreshing stops the current session; the next message opens a new one with a new id
            // and its sequence back at 1.
            serializer.RefreshSessionId(SessionStateRefreshActions.RefreshSessionIdAndResetSequenceNumber);
            var next = Serialize(serializer);

            Assert.NotEqual(first["session_id"], next["session_id"]);
            Assert.Equal("1", next["sequence"]);
            Assert.Equal(new[] { StateChangeType.SessionActivated, StateChangeType.SessionStopped, StateChangeType.SessionActivated }, changes);
        }

        [Fact]
        public void ALateMessageExpiresTheSession()
        {
            var changes = new List<StateChangeType>();
            var serializer = NewSerializer(changes);
            // With a 50 ms timeout, the 150 ms sleep below leaves the session idle well past its
            // limit.
            serializer.SessionTimeout = TimeSpan.FromMilliseconds(50);
            var first = Serialize(serializer);

            Thread.Sleep(150);
            var late = Serialize(serializer);

            Assert.NotEqual(first["session_id"], late["session_id"]);
            Assert.Equal("1", late["sequence"]);
            // Expected order: activation for the first message, expiry, then a new activation for
            // the late message.
            Assert.Equal(new[] { StateChangeType.SessionActivated, StateChangeType.SessionExpired, StateChangeType.SessionActivated }, changes);
        }
    }
}
