using System;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces
{
    /// <summary>
    /// Interface for Service Bus client that abstracts REST API operations.
    /// </summary>
    internal interface IServiceBusClient : IDisposable, ISingletonLifetime
    {
        /// <summary>Initializes the Service Bus client.</summary>
        /// <param name="serviceBusNamespace">Service bus namespace.</param>
        /// <param name="topicName">Topic name.</param>
        /// <param name="subscriptionName">Subscription name.</param>
        /// <param name="sasKeyName">SAS key name.</param>
        /// <param name="sasKey">SAS key value.</param>
        void Initialize(string serviceBusNamespace, string topicName, string subscriptionName, string sasKeyName, string sasKey);

        /// <summary>Gets a value indicating whether the client has been initialized.</summary>
        bool IsInitialized { get; }

        /// <summary>Receives a message from the subscription.</summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The message body and LockToken. Returns (null, null) if no message is available.</returns>
        Task<(string MessageBody, string LockToken)> ReceiveMessageAsync(CancellationToken cancellationToken);

        /// <summary>Completes (deletes) a message.</summary>
        /// <param name="lockToken">The lock token from ReceiveMessage.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task CompleteMessageAsync(string lockToken, CancellationToken cancellationToken);

        /// <summary>Abandons a message (releases the lock so it becomes available again).</summary>
        /// <param name="lockToken">The lock token from ReceiveMessage.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task AbandonMessageAsync(string lockToken, CancellationToken cancellationToken);

        /// <summary>Moves a message to the dead letter queue.</summary>
        /// <param name="lockToken">The lock token from ReceiveMessage.</param>
        /// <param name="reason">The reason for dead-lettering.</param>
        /// <param name="description">The error description.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task DeadLetterMessageAsync(string lockToken, string reason, string description, CancellationToken cancellationToken);
    }
}
