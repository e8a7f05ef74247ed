/*
 * Wraps one Azure Service Bus topic subscription behind the REST API using peek-lock. Initialize
 * stores the namespace, topic, subscription and SAS credentials and creates the shared HttpClient,
 * and it must run before any other call. ReceiveMessageAsync long-polls for the head message and
 * returns its body, with the lock URI from the Location header as the lock token. That URI is then
 * passed to one of CompleteMessageAsync, AbandonMessageAsync or DeadLetterMessageAsync, which
 * settle the message by DELETE, PUT or POST to its $DeadLetter path. Every call signs its request
 * with a new SAS token, and HTTP failures are logged rather than thrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Common.Logging;
using Jalnotec.Pim.B2B.Subscriber.Extensions;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    using Jalnotec.Core.Interfaces.Dependency;

    /// <summary>
    /// Service bus client that uses the REST API.
    /// </summary>
    internal class RestApiServiceBusClient : IServiceBusClient, ISingletonLifetime
    {
        /// <summary>
        /// One HttpClient is shared by all calls on this singleton. It is replaced only by
        /// Initialize and released only by Dispose.
        /// </summary>
        private HttpClient httpClient;
        private string serviceBusNamespace;
        private string topicName;
        private string subscriptionName;
        private string sasKeyName;
        private string sasKey;
        private bool disposed;
        /// <summary>
        /// Serializes Initialize and Dispose so that creating and disposing the HttpClient and
        /// flipping the state flags never interleave.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>Gets a value indicating whether the client has been initialized.</summary>
        public bool IsInitialized { get; private set; }

        /// <summary>Initializes the Service Bus REST API client.</summary>
        /// <param name="serviceBusNamespace">Service bus namespace.</param>
        /// <param name="topicName">Topic name.</param>
        /// <param name="subscriptionName">Subscription name.</param>
        /// <param name="sasKeyName">SAS key name.</param>
        /// <param name="sasKey">SAS key value.</param>
        public void Initialize(string serviceBusNamespace, string topicName, string subscriptionName, string sasKeyName, string sasKey)
        {
            // Calling Initialize again reconfigures the client. The previous HttpClient is
            // disposed first so the new one does not leak it.
            lock (this.lockObject)
            {
                if (this.IsInitialized)
                {
                    this.httpClient?.Dispose();
                }

                // Each argument is checked for null as it is assigned, so a null argument throws
                // ArgumentNullException before the new HttpClient is created or IsInitialized is
                // set.
                this.serviceBusNamespace = serviceBusNamespace ?? throw new ArgumentNullException(nameof(serviceBusNamespace));
                this.topicName = topicName ?? throw new ArgumentNullException(nameof(topicName));
                this.subscriptionName = subscriptionName ?? throw new ArgumentNullException(nameof(subscriptionName));
                this.sasKeyName = sasKeyName ?? throw new ArgumentNullException(nameof(sasKeyName));
                this.sasKey = sasKey ?? throw new ArgumentNullException(nameof(sasKey));

                // Six minutes comfortably exceeds the 60-second server-side wait requested in
                // ReceiveMessageAsync, so the long poll ends on the server's terms rather than the
                // client's.
                this.httpClient = new HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(6)
                };

                this.IsInitialized = true;
            }
        }

        /// <summary>Receives a message from Service Bus using REST API (with peek-lock).</summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The message body and LockToken. Returns (null, null) if no message is available.</returns>
        public async Task<(string MessageBody, string LockToken)> ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            // Throws InvalidOperationException before any request is built if Initialize has not
            // run or Dispose has already run.
            this.EnsureInitialized();

            var subscriptionUri = $"https://{this.serviceBusNamespace}.servicebus.windows.net/{this.topicName}/subscriptions/{this.subscriptionName}";
            // The token is scoped to the subscription URI rather than the request URI. The same
            // token therefore also authorizes the lock URIs that live under it.
            var sasToken = subscriptionUri.GenerateSasToken(this.sasKey, this.sasKeyName, 3600);
            // POST to messages/head with peek-lock=true locks the head message without removing
            // it, and timeout=60 lets the server hold the request for up to 60 seconds waiting for
            // a message.
            var requestUri = $"{subscriptionUri}/messages/head?timeout=60&peek-lock=true";

            using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
            request.Headers.Add("Authorization", sasToken);
            request.Headers.Add("Accept", "application/atom+xml");

            var response = await this.httpClient.SendAsync(request, cancellationToken);

            // 204 means the wait elapsed with no message. Callers receive (null, null), the same
            // value returned for failures below, so an empty result does not distinguish "no
            // message" from "error".
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return (null, null);
            }

            // The body is read before the status check so it can be either the message payload or
            // the error text that gets logged.
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                LogHelper.For(this).Error($"Failed to fetch message. Status: {response.StatusCode}, Content: {content}.");
                return (null, null);
            }

            // The Location header holds the URI of the locked message. Without it the message
            // cannot be settled, so its body is dropped and the lock is left to expire on the
            // server.
            var lockLocation = response.Headers.Location?.ToString();
            if (string.IsNullOrWhiteSpace(lockLocation))
            {
                LogHelper.For(this).Error("Failed to fetch message. Missing LockLocation.");
                return (null, null);
            }

            // The full lock URI is returned as the lock token, and the settle methods send their
            // requests directly to it.
            return (content, lockLocation);
        }

        /// <summary>Completes (deletes) a message using REST API.</summary>
        /// <param name="lockToken">The lock token from ReceiveMessage.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task CompleteMessageAsync(string lockToken, CancellationToken cancellationToken)
        {
            this.EnsureInitialized();

            // A missing token is logged and ignored rather than thrown, so a (null, null) result
            // from ReceiveMessageAsync passed straight through causes no exception.
            if (string.IsNullOrWhiteSpace(lockToken))
            {
                LogHelper.For(this).Error("Failed to complete message. Missing LockToken.");
                return;
            }

            var subscriptionUri = $"https://{this.serviceBusNamespace}.servicebus.windows.net/{this.topicName}/subscriptions/{this.subscriptionName}";
            var sasToken = subscriptionUri.GenerateSasToken(this.sasKey, this.sasKeyName, 3600);

            // DELETE on the lock URI completes the message, removing it from the subscription.
            using var request = new HttpRequestMessage(HttpMethod.Delete, lockToken);
            request.Headers.Add("Authorization", sasToken);
            request.Headers.Add("Accept", "application/atom+xml");

            var response = await this.httpClient.SendAsync(request, cancellationToken);

            // A failed completion is only logged. The message stays locked until its lock expires
            // and is then delivered again.
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                LogHelper.For(this).Error($"Failed to complete message. Status: {response.StatusCode}, Content: {content}.");
            }
        }

        /// <summary>Abandons a message (releases the lock so it becomes available again) using REST API.</summary>
        /// <param name="lockToken">The lock token from ReceiveMessage.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task AbandonMessageAsync(string lockToken, CancellationToken cancellationToken)
        {
            this.EnsureInitialized();

            if (string.IsNullOrWhiteSpace(lockToken))
            {
                LogHelper.For(this).Error("Failed to abandon message. Missing LockToken.");
                return;
            }

            var subscriptionUri = $"https://{this.serviceBusNamespace}.servicebus.windows.net/{this.topicName}/subscriptions/{this.subscriptionName}";
            var sasToken = subscriptionUri.GenerateSasToken(this.sasKey, this.sasKeyName, 3600);

            // PUT on the lock URI releases the lock so the message becomes available for delivery
            // again at once.
            using var request = new HttpRequestMessage(HttpMethod.Put, lockToken);
            request.Headers.Add("Authorization", sasToken);
            request.Headers.Add("Accept", "application/atom+xml");

            var response = await this.httpClient.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                LogHelper.For(this).Error($"Failed to abandon message. Status: {response.StatusCode}, Content: {content}");
            }
        }

        /// <summary>Moves a message to the dead letter queue using REST API.</summary>
        /// <param name="lockToken">The lock token from ReceiveMessage.</param>
        /// <param name="reason">The reason for dead-lettering.</param>
        /// <param name="description">The error description.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task DeadLetterMessageAsync(string lockToken, string reason, string description, CancellationToken cancellationToken)
        {
            this.EnsureInitialized();

            if (string.IsNullOrWhiteSpace(lockToken))
            {
                LogHelper.For(this).Error("Failed to move message to deadletter. Missing LockToken.");
                return;
            }

            var subscriptionUri = $"https://{this.serviceBusNamespace}.servicebus.windows.net/{this.topicName}/subscriptions/{this.subscriptionName}";
            var sasToken = subscriptionUri.GenerateSasToken(this.sasKey, this.sasKeyName, 3600);

            // POST to the lock URI with the $DeadLetter suffix moves the locked message to the
            // subscription's dead-letter queue.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{lockToken}/$DeadLetter");
            request.Headers.Add("Authorization", sasToken);
            request.Headers.Add("Accept", "application/atom+xml");

            // Add deadletter reason and description
            var deadLetterProperties = $@"
<entry xmlns='http://www.w3.org/2005/Atom'>
  <content type='application/xml'>
    <DeadLetterReason xmlns='http://schemas.microsoft.com/netservices/2010/10/servicebus/connect'>{SecurityElement.Escape(reason)}</DeadLetterReason>
    <DeadLetterErrorDescription xmlns='http://schemas.microsoft.com/netservices/2010/10/servicebus/connect'>{SecurityElement.Escape(description)}</DeadLetterErrorDescription>
  </content>
</entry>";

            // SecurityElement.Escape keeps caller text from breaking the XML. For example, a
            // reason of "a<b" is sent as "a&lt;b", and a null reason escapes to null and
            // interpolates as an empty element.
            request.Content = new StringContent(deadLetterProperties, Encoding.UTF8, "application/atom+xml");

            var response = await this.httpClient.SendAsync(request, cancellationToken);

            // As with the other settle calls, a failure is logged but not raised, so callers
            // cannot tell whether the dead-lettering took effect.
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync(cancellationToken);
                LogHelper.For(this).Error($"Failed to move message to deadletter. Status: {response.StatusCode}, Content: {content}");
            }
        }

        private void EnsureInitialized()
        {
            if (!this.IsInitialized)
            {
                throw new InvalidOperationException("ServiceBusClient must be initialized before use. Call Initialize() first.");
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The check is repeated inside the lock so that two concurrent Dispose calls dispose
            // the HttpClient only once.
            if (!this.disposed)
            {
                lock (this.lockObject)
                {
                    if (!this.disposed)
                    {
                        this.httpClient?.Dispose();
                        this.disposed = true;
                        // Clearing IsInitialized makes every later call fail in EnsureInitialized
                        // instead of using the disposed HttpClient.
                        this.IsInitialized = false;
                    }
                }
            }

            GC.SuppressFinalize(this);
        }
    }
}
