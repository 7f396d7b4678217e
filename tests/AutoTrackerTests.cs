/*
 * Tests the process-wide auto-tracker: the user opt-in round trip through the local settings file,
 * reading a stored value that is neither True nor False, argument checks, and behaviour before
 * startup. Every test shares one instance, and none starts it successfully, so each sees it
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Core.Client;
using IXVEVO.PdsmqManaged.Extra.Tracking;
using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;

using Xunit;

namespace IXVEVO.PdsmqManaged.Tests
{
    public class AutoTrackerTests
    {
        /// <summary>
        /// AutoTracker.Instance is one object for the whole process, which is why TestSetup turns
        /// off parallel test runs.
        /// </summary>
        private static readonly IAutoTracker Tracker = AutoTracker.Instance;

        [Fact]
        public async Task UserOptInIsStoredInTheLocalSettings()
        {
            await Tracker.SetUserOptInAsync(true);
            Assert.True(await Tracker.GetUserOptInAsync());
            // The file sits under DataHome, the temporary folder TestSetup points XDG_DATA_HOME
            // at, so each run starts with its own settings.
            var file = Path.Combine(TestSetup.DataHome, "IXVEVO", "PdsmqManaged", "LocalSettings.json");
            Assert.Contains("\"UserOptIn\": \"True\"", File.ReadAllText(file));

            await Tracker.SetUserOptInAsync(false);
            Assert.False(await Tracker.GetUserOptInAsync());
            Assert.Contains("\"UserOptIn\": \"False\"", File.ReadAllText(file));
        }

        [Fact]
        public async Task UnparsableUserOptInReadsAsFalse()
        {
            var settings = await Settings.GetInstanceAsync();
            // Writing "maybe" straight into the settings shows that GetUserOptInAsync reads an
            // unparsable value as false.
            settings.SetLocalValue("UserOptIn", "maybe");
            Assert.False(await Tracker.GetUserOptInAsync());
        }

        [Fact]
        public async Task ArgumentsAreChecked()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => Tracker.StartupAsync("  ", new OnRamp()));
            await Assert.ThrowsAsync<ArgumentNullException>(() => Tracker.PostEventAsync(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => Tracker.PostDataAsync(null, "queue"));
        }

        [Fact]
        public async Task BeforeStartupNothingIsSent()
        {
            Assert.True(Tracker.IsStopped);
            Assert.False(Tracker.IsTrackingEnabled);
            Assert.True(await Tracker.FlushAsync());
            // Before startup, posted data is expected to return null, and a flush succeeds because
            // nothing is held.
            Assert.Null(await Tracker.PostDataAsync(new Dictionary<string, string> { { "k", "v" } }, "queue"));

            await Tracker.ShutdownAsync();
            Assert.True(Tracker.IsStopped);
        }
    }
}
