/*
 * Starts the Python stub of the PDS server as a child process, takes its URL from the first line
 * it prints, and lets tests read back stored messages over HTTP. Dispose kills the process and
 * waits for it to exit, so each instance owns exactly one server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace IXVEVO.PdsmqManaged.Tests
{
    /// <summary>Runs stubs/pds_server.py, the PDS server stand-in, on 127.0.0.1 for the client tests.</summary>
    public sealed class PdsServer : IDisposable
    {
        public const string Token = "test-token";

        private readonly Process _process;

        /// <summary>
        /// Port 0 lets the stub choose its own port; the actual URL is read from its output.
        /// </summary>
        public PdsServer()
            : this(0)
        {
        }

        internal PdsServer(int port)
        {
            var root = AppContext.BaseDirectory;
            // Walks up from the test output folder, one parent at a time, until a folder holds
            // stubs/pds_server.py.
            while (!File.Exists(Path.Combine(root, "stubs", "pds_server.py")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var start = new ProcessStartInfo("python3")
            {
                ArgumentList = { Path.Combine(root, "stubs", "pds_server.py"), "--port", port.ToString(), "--token", Token },
                RedirectStandardOutput = true,
            };
            _process = Process.Start(start);
            // The stub's first stdout line is expected to be "listening on " followed by the URL;
            // ReadLine blocks until that line appears.
            Url = new Uri(_process.StandardOutput.ReadLine().Substring("listening on ".Length));
        }

        public Uri Url { get; }

        public async Task<JsonElement[]> GetMessagesAsync(string project, string topic)
        {
            using (var http = new HttpClient())
            {
                // The path is resolved against the server URL and returns the messages stored for
                // this project and topic as a JSON array.
                var json = await http.GetStringAsync(new Uri(Url, $"projects/{project}/topics/{topic}/messages"));
                return JsonSerializer.Deserialize<JsonElement[]>(json);
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
