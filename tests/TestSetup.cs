using System;
using System.IO;
using System.Runtime.CompilerServices;

using Xunit;

// The settings are one instance per process, so the tests that touch them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.PdsmqManaged.Tests
{
    internal static class TestSetup
    {
        /// <summary>The local settings folder of this test run, set before any test loads the settings.</summary>
        public static string DataHome { get; private set; }

        [ModuleInitializer]
        internal static void Initialize()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "pdsmq-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }
    }
}
