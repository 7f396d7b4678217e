/*
 * Posts each message as JSON to its topic's messages address and keeps the ones that fail in a
 * first-in, first-out buffer. PostAsync sends directly unless sending is suspended; a failed send
 * queues the message and sets the suspension, after which new posts only queue behind it.
 * SendBufferAsync drains the queue oldest first, and both Resume, in the background, and
 * FlushAsync, retrying until its timeout, go through it. The lock on _buffer guards the queue and
 * the suspension flag, while a semaphore keeps drains from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using IXVEVO.PdsmqManaged.Core.Client;
using IXVEVO.PdsmqManaged.Core.Logging;
using IXVEVO.PdsmqManaged.Core.RestApi.Media;

namespace IXVEVO.PdsmqManaged.Core.RestApi
{
    /// <summary>
    /// Posts messages to the PDS server over HTTP. A failed send keeps the message, in order, and
    /// suspends sending until <see cref="Resume"/> or a <see cref="FlushAsync"/> that empties the
    /// buffer.
    /// </summary>
    internal sealed class RestClient : AbstractClient
    {
        /// <summary>
        /// Pause after a failed drain before FlushAsync tries again.
        /// </summary>
        private const int RetryDelayMsec = 250;

        private static readonly LogHelper Log = new LogHelper(typeof(RestClient).FullName);

        private readonly HttpClient _httpClient = new HttpClient();
        private readonly Uri _serverUrl;
        /// <summary>
        /// Keyed by the escaped relative path, so the same project and topic names always get the
        /// same RestTopic.
        /// </summary>
        private readonly Dictionary<string, RestTopic> _topics = new Dictionary<string, RestTopic>();
        /// <summary>
        /// Each message is kept with its topic so that a later drain posts it to the topic it was
        /// meant for.
        /// </summary>
        private readonly Queue<KeyValuePair<RestTopic, Message>> _buffer = new Queue<KeyValuePair<RestTopic, Message>>();
        /// <summary>
        /// Allows one drain at a time; a semaphore is used because a lock cannot be held across the
        /// awaits of a drain.
        /// </summary>
        private readonly SemaphoreSlim _bufferMutex = new SemaphoreSlim(1);
        /// <summary>
        /// Read and written only under the lock on _buffer.
        /// </summary>
        private bool _suspended;

        public RestClient(ClientOptions options)
        {
            _serverUrl = options.ServerUrl;
            // A null or empty token sends no Authorization header at all.
            if (!string.IsNullOrEmpty(options.AuthToken))
            {
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {options.AuthToken}");
            }

            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"{options.AppName}/{options.AppVersion}");
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Deployed-Id", options.AppDeployedId);
        }

        /// <inheritdoc />
        public override AbstractTopic BindTopic(string projectId, string topicName, MessageFormat format)
        {
            var path = $"projects/{Uri.EscapeDataString(projectId)}/topics/{Uri.EscapeDataString(topicName)}/messages";
            lock (_topics)
            {
                RestTopic topic;
                if (!_topics.TryGetValue(path, out topic))
                {
                    topic = new RestTopic(this, new Uri(_serverUrl, path));
                    _topics.Add(path, topic);
                }

                return topic;
            }
        }

        /// <inheritdoc />
        public override async Task<bool> FlushAsync(int timeoutMsec, CancellationToken cancellationToken)
        {
            // The linked source stops the loop on either the caller's cancellation or the timeout.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(timeoutMsec);
                try
                {
                    // Each failed drain is followed by a pause and a fresh drain that starts again
                    // from the oldest kept message.
                    while (!await SendBufferAsync(timeout.Token).ConfigureAwait(false))
                    {
                        await Task.Delay(RetryDelayMsec, timeout.Token).ConfigureAwait(false);
                    }

                    return true;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
            }
        }

        /// <inheritdoc />
        public override void Resume()
        {
            lock (_buffer)
            {
                _suspended = false;
            }

            // Started without awaiting, so the drain's result and any exception it throws are not
            // observed here.
            Task.Run(() => SendBufferAsync(CancellationToken.None));
        }

        /// <summary>Sends <paramref name="message"/> to <paramref name="topic"/>, or keeps it while sending is suspended or when it fails.</summary>
        public async Task<Message> PostAsync(RestTopic topic, Message message, CancellationToken cancellationToken)
        {
            lock (_buffer)
            {
                // While suspended, a new message queues behind the failed ones, which keeps the
                // posting order, and the caller gets null as for a failed send.
                if (_suspended)
                {
                    _buffer.Enqueue(new KeyValuePair<RestTopic, Message>(topic, message));
                    return null;
                }
            }

            var stored = await SendAsync(topic, message, cancellationToken).ConfigureAwait(false);
            if (stored == null)
            {
                lock (_buffer)
                {
                    _buffer.Enqueue(new KeyValuePair<RestTopic, Message>(topic, message));
                    // Setting the suspension makes later posts queue instead of overtaking this
                    // message.
                    _suspended = true;
                }
            }

            return stored;
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _httpClient.Dispose();
        }

        /// <summary>Sends the kept messages in order; true once none is left (lifting the suspension), false when one fails.</summary>
        private async Task<bool> SendBufferAsync(CancellationToken cancellationToken)
        {
            // Taken before the try, so a cancellation while waiting throws without releasing a
            // semaphore it never held.
            await _bufferMutex.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                while (true)
                {
                    KeyValuePair<RestTopic, Message> next;
                    lock (_buffer)
                    {
                        if (_buffer.Count == 0)
                        {
                            // An empty queue lifts the suspension, so later posts are sent
                            // directly again.
                            _suspended = false;
                            return true;
                        }

                        // Peeked and not dequeued: the message stays at the head until its send
                        // succeeds, so a failure leaves the queue as it was.
                        next = _buffer.Peek();
                    }

                    if (await SendAsync(next.Key, next.Value, cancellationToken).ConfigureAwait(false) == null)
                    {
                        lock (_buffer)
                        {
                            _suspended = true;
                        }

                        return false;
                    }

                    lock (_buffer)
                    {
                        _buffer.Dequeue();
                    }
                }
            }
            finally
            {
                _bufferMutex.Release();
            }
        }

        /// <summary>One attempt: returns the stored message, or null when no 2xx answer came.</summary>
        private async Task<Message> SendAsync(RestTopic topic, Message message, CancellationToken cancellationToken)
        {
            // Stays 0 when no response arrived, and that 0 is what the topic is told.
            var statusCode = (HttpStatusCode)0;
            Message stored = null;
            try
            {
                // The request body is {"body": ..., "attributes": {...}}; null attributes are sent
                // as an empty object.
                var json = JsonConvert.SerializeObject(new
                {
                    body = message.Body,
                    attributes = message.UserDefined ?? new Dictionary<string, string>()
                });
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync(topic.MessagesUri, content, cancellationToken).ConfigureAwait(false))
                {
                    statusCode = response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        // If a 2xx answer is not valid JSON, the parse throws, the catch logs it,
                        // and the attempt returns null while reporting the 2xx code.
                        var answer = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        stored = new Message((string)answer["body"], answer["attributes"]?.ToObject<Dictionary<string, string>>())
                        {
                            Id = (string)answer["id"]
                        };
                    }
                    else
                    {
                        Log.Warn($"POST {topic.MessagesUri} answered {(int)statusCode} {response.ReasonPhrase}");
                    }
                }
            }
            catch (Exception exc) when (!cancellationToken.IsCancellationRequested)
            {
                Log.Warn($"POST {topic.MessagesUri} failed:");
                Log.Warn(exc);
            }

            // The topic raises StatusChanged only when this code differs from the previous one.
            topic.ReportStatus(statusCode);
            return stored;
        }
    }
}
