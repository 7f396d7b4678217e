/*
 * Checks that the mock tracker records each call as the message dictionary a real tracker would
 * enqueue, and that flushing and resetting clear that record. The single test makes the calls in a
 * fixed order (startup, a displayed-screen event, raw data, shutdown) and then checks the four
 * recorded messages by their index in that order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Extra.Eventing;
using IXVEVO.PdsmqManaged.Extra.Eventing.EventingObjects;
using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;
using IXVEVO.PdsmqManaged.Extra.Tracking;

using Xunit;

namespace IXVEVO.PdsmqManaged.Tests
{
    public class AutoTrackerMockTests
    {
        [Fact]
        public async Task CallsAreRecordedAsTheMessagesTheyWouldSend()
        {
            var mock = new AutoTrackerMock();
            var details = new StartupDetails();
            details.Dictionary["build"] = "7";

            await mock.StartupAsync("app", new OnRamp(), details);
            Assert.True(mock.IsStarted);
            // StampEvent copies the event's pairs and adds the subsession name and a timestamp
            // written in the round-trip "o" format, which DateTime.TryParse accepts.
            await mock.PostEventAsync(EventingActors.EventingApp.Displayed(new EventingScreen("Home")), new Subsession("Main", DateTime.UtcNow));
            await mock.PostDataAsync(new Dictionary<string, string> { { "k", "v" } }, "queue");
            await mock.ShutdownAsync();
            Assert.True(mock.IsStopped);

            var messages = mock.EnqueuedMessages;
            Assert.Equal(4, messages.Count);
            Assert.Equal("Self.Activated", messages[0]["event"]);
            Assert.Equal("7", messages[0]["build"]);
            Assert.Equal("App.Displayed", messages[1]["event"]);
            Assert.Equal("Home", messages[1]["screen"]);
            Assert.Equal("Main", messages[1]["subsession"]);
            Assert.True(DateTime.TryParse(messages[1]["timestamp"], out _));
            Assert.Equal("v", messages[2]["k"]);
            Assert.Equal("App.Stopped", messages[3]["event"]);
            // OnRamp was built with no argument at startup, so the stop message is expected to
            // carry its default action "launch".
            Assert.Equal("launch", messages[3]["onramp"]);

            await Assert.ThrowsAsync<ArgumentNullException>(() => mock.PostEventAsync(null));
            // FlushAsync is expected to report success and to empty the recorded messages.
            Assert.True(await mock.FlushAsync());
            Assert.Empty(mock.EnqueuedMessages);

            await mock.PostDataAsync(new Dictionary<string, string> { { "k", "v" } }, "queue");
            // Reset is expected to clear both the recorded messages and the call flags, so the
            // message posted just before leaves nothing behind.
            mock.Reset();
            Assert.Empty(mock.EnqueuedMessages);
            Assert.False(mock.WasStartupAsyncCalled);
        }
    }
}
