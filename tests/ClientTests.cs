/*
 * Runs the PDS client against a local Python stub server and checks delivery, the status event on
 * a refused token, the opt-in gate, and buffering while no server answers. Each test builds a
 * client with NewClient, posts through PostAsync and reads back what the stub stored with
 * GetMessagesAsync. The buffering tests first use a port on which nothing listens, then start a
 * second stub on that same port and check that the kept messages go out in the order they were
 * posted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using IXVEVO.PdsmqManaged.Core.Client;
using IXVEVO.PdsmqManaged.Core.RestApi;
using IXVEVO.PdsmqManaged.Core.RestApi.Media;

using Xunit;

namespace IXVEVO.PdsmqManaged.Tests
{
    /// <summary>
    /// xUnit creates one PdsServer for all tests in this class and disposes it after them, so each
    /// test posts to its own topic to keep messages apart.
    /// </summary>
    public class ClientTests : IClassFixture<PdsServer>
    {
        private readonly PdsServer _server;

        public ClientTests(PdsServer server)
        {
            _server = server;
        }

        /// <summary>
        /// The options carry the app name, version, token and deployment id that the delivery test
        /// expects back as agent "app/1.0" and deployed_id "deploy-1".
        /// </summary>
        private static AbstractClient NewClient(Uri serverUrl, string token = PdsServer.Token)
        {
            var client = ClientFactory.CreateClient(new ClientOptions("app", "1.0", token, "deploy-1") { ServerUrl = serverUrl });
            // Opt-in is turned on because, as the opt-out test shows, the client neither sends nor
            // keeps messages without it.
            client.UserHasOptedIn = true;
            return client;
        }

        /// <summary>
        /// Returns the stored message, or null when the post was not delivered at once; every post
        /// carries the attribute k=v.
        /// </summary>
        private static Task<Message> PostAsync(AbstractClient client, string topic, string body)
        {
            return client.BindTopic("project", topic, MessageFormat.Json)
                .PostMessageAsync(new Message(body, new Dictionary<string, string> { { "k", "v" } }), CancellationToken.None);
        }

        private static Uri FreePortUrl()
        {
            // Port 0 makes the OS pick a free port; stopping the listener right away leaves a port
            // on which, at first, nothing answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri($"http://127.0.0.1:{port}/");
        }

        [Fact]
        public async Task PostIsDeliveredWithItsAttributesAndHeaders()
        {
            using (var client = NewClient(_server.Url))
            {
                var stored = await PostAsync(client, "delivered", "{\"a\":\"b\"}");

                // Assert.Single also proves the stub stored exactly one message for this topic.
                var message = Assert.Single(await _server.GetMessagesAsync("project", "delivered"));
                Assert.Equal(message.GetProperty("id").ToString(), stored.Id);
                Assert.Equal("{\"a\":\"b\"}", message.GetProperty("body").GetString());
                Assert.Equal("v", message.GetProperty("attributes").GetProperty("k").GetString());
                Assert.Equal("app/1.0", message.GetProperty("agent").GetString());
                Assert.Equal("deploy-1", message.GetProperty("deployed_id").GetString());
            }
        }

        [Fact]
        public async Task WrongTokenRaisesStatusChanged()
        {
            using (var client = NewClient(_server.Url, "wrong"))
            {
                var codes = new List<HttpStatusCode>();
                client.BindTopic("project", "refused", MessageFormat.Json).StatusChanged += (sender, e) => codes.Add(e.StatusCode);

                // A refused post returns null, and StatusChanged is expected to fire exactly once,
                // with 401.
                Assert.Null(await PostAsync(client, "refused", "x"));
                Assert.Equal(new[] { HttpStatusCode.Unauthorized }, codes);
            }
        }

        [Fact]
        public async Task NothingIsSentOrKeptWithoutOptIn()
        {
            using (var client = NewClient(_server.Url))
            {
                client.UserHasOptedIn = false;

                Assert.Null(await PostAsync(client, "opted-out", "x"));
                // With opt-in off nothing is kept, so a flush succeeds at once and the stub holds
                // no messages.
                Assert.True(await client.FlushAsync(1000, CancellationToken.None));
                Assert.Empty(await _server.GetMessagesAsync("project", "opted-out"));
            }
        }

        [Fact]
        public async Task KeptMessagesAreFlushedInOrderOnceTheServerIsUp()
        {
            var url = FreePortUrl();
            using (var client = NewClient(url))
            {
                Assert.Null(await PostAsync(client, "late", "first"));
                // No server listens yet, so the flush fails within its 300 ms limit and "first"
                // stays buffered.
                Assert.False(await client.FlushAsync(300, CancellationToken.None));

                using (var server = new PdsServer(url.Port))
                {
                    // Sending stays suspended until a flush, so this one joins the buffer.
                    Assert.Null(await PostAsync(client, "late", "second"));
                    Assert.Empty(await server.GetMessagesAsync("project", "late"));

                    // This flush sends both buffered messages; the next check expects them in the
                    // order posted.
                    Assert.True(await client.FlushAsync(5000, CancellationToken.None));
                    var messages = await server.GetMessagesAsync("project", "late");
                    Assert.Equal(new[] { "first", "second" }, Array.ConvertAll(messages, m => m.GetProperty("body").GetString()));
                    // After a successful flush, sending resumes, so a new post is delivered at
                    // once and returns the stored message.
                    Assert.NotNull(await PostAsync(client, "late", "third"));
                }
            }
        }

        [Fact]
        public async Task ResumeSendsTheKeptMessages()
        {
            var url = FreePortUrl();
            using (var client = NewClient(url))
            {
                Assert.Null(await PostAsync(client, "resumed", "kept"));

                using (var server = new PdsServer(url.Port))
                {
                    // Resume restarts sending without a flush, so the test polls the stub every 50
                    // ms, for up to 5 s, until the kept message arrives.
                    client.Resume();
                    var clock = Stopwatch.StartNew();
                    while ((await server.GetMessagesAsync("project", "resumed")).Length == 0 && clock.ElapsedMilliseconds < 5000)
                    {
                        await Task.Delay(50);
                    }

                    Assert.Single(await server.GetMessagesAsync("project", "resumed"));
                }
            }
        }
    }
}
