/*
 * Tests the process-wide settings: factory values read from the shipped file, and the Modified
 * flag that changes to local values set.
 */
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Core.Client;

using Xunit;

namespace IXVEVO.PdsmqManaged.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task FactoryValuesComeFromTheShippedFile()
        {
            var settings = await Settings.GetInstanceAsync();

            // Factory values come from the shipped file; an unknown key gives null.
            Assert.Equal("http://localhost:8080/", settings.GetFactoryValue("PDSServerUri"));
            Assert.Equal("events", settings.GetFactoryValue("EventQueue"));
            Assert.NotNull(settings.GetFactoryValue("ProjectId"));
            Assert.Null(settings.GetFactoryValue("Missing"));
        }

        [Fact]
        public async Task OnlyAChangedLocalValueMarksTheSettingsModified()
        {
            var settings = await Settings.GetInstanceAsync();

            // SetLocalValue returns true only when the value changes; saving clears Modified, and
            // setting the same value again returns false and leaves it clear.
            Assert.True(settings.SetLocalValue("OnRamp", "restore"));
            Assert.True(settings.Modified);
            await settings.SaveLocalSettingsAsync();
            Assert.False(settings.Modified);

            Assert.False(settings.SetLocalValue("OnRamp", "restore"));
            Assert.False(settings.Modified);
            Assert.Equal("restore", settings.GetLocalValue("OnRamp"));
        }
    }
}
