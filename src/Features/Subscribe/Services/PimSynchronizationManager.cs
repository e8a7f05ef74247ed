/*
 * Owns the Service Bus client and processor that receive synchronization messages from a topic
 * subscription, and hands each message and error to the injected consumer. StartAsync refuses to
 * run twice, StopAsync does nothing when stopped, and ReconfigureAsync stops and then starts with
 * new settings. InternalStartAsync validates the connection string, builds the client and
 * processor, wires the consumer's handlers, and only then marks the manager running; any failure
 * tears down what was built and rethrows. The isRunning flag is read and written under lockObject,
 * while the start and stop work itself runs outside the lock.
 */
using Azure.Messaging.ServiceBus;

using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Constants;
using Jalnotec.Pim.B2B.Subscriber.Extensions;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    /// <summary>
    /// Service that manages the lifecycle of a Service Bus processor bound to the consumer.
    /// </summary>
    internal class PimSynchronizationManager : IPimSynchronizationManager, ISingletonLifetime, IDisposable
    {
        private readonly IServiceBusConsumer consumer;
        private ServiceBusClient? serviceBusClient;
        private ServiceBusProcessor? processor;
        private readonly object lockObject;
        /// <summary>
        /// Set true only after processing has started, and set false after teardown.
        /// </summary>
        private volatile bool isRunning;

        /// <summary>
        /// Initializes a new instance of the <see cref="PimSynchronizationManager"/> class.
        /// </summary>
        public PimSynchronizationManager(IServiceBusConsumer consumer)
        {
            this.consumer = consumer ?? throw new ArgumentNullException(nameof(consumer));
            this.lockObject = new object();
        }

        /// <summary>
        /// Starts the consumer with the specified inbound connection string.
        /// </summary>
        public async Task StartAsync(string connectionString, string environmentName, CancellationToken cancellationToken = default)
        {
            lock (this.lockObject)
            {
                // Only the flag check is locked. The start itself runs after the lock is released,
                // because C# does not allow await inside a lock block.
                if (this.isRunning)
                {
                    throw new InvalidOperationException("Consumer is already running. Stop it first or use ReconfigureAsync.");
                }
                
            }

            await this.InternalStartAsync(connectionString, environmentName, cancellationToken);
        }

        /// <summary>
        /// Stops the currently running consumer.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            lock (this.lockObject)
            {
                if (!this.isRunning)
                {
                    return;
                }
            }

            await this.InternalStopAsync(cancellationToken);
        }

        /// <summary>
        /// Gracefully stops the current consumer and starts a new one with the specified connection string.
        /// </summary>
        public async Task ReconfigureAsync(string connectionString, string environmentName, CancellationToken cancellationToken = default)
        {
            // StopAsync returns at once when nothing is running, so this also works as a first
            // start. InternalStartAsync is called directly to skip the already-running check.
            await this.StopAsync(cancellationToken);
            await this.InternalStartAsync(connectionString, environmentName, cancellationToken);
        }

        /// <summary>
        /// Internal method to start the consumer.
        /// </summary>
        private async Task InternalStartAsync(string connectionString, string environmentName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException(ErrorMessages.ConnectionString.InboundConnectionStringRequired);
            }

            // Extract topic name from EntityPath in connection string
            if (!connectionString.ContainsIgnoreCase(ServiceBusConstants.EntityPathPrefix + ServiceBusConstants.DataSynchronizationPrefix))
            {
                throw new InvalidOperationException(ErrorMessages.ConnectionString.InboundInvalidEntityPathPrefix);
            }

            // The connection string must contain ";EntityPath=data-synchronization-"
            // (case-insensitive). The topic name is the first value returned by
            // ExtractInboundInformation, and a blank result is rejected.
            var (entityPath, _) = connectionString.ExtractInboundInformation();
            if (string.IsNullOrWhiteSpace(entityPath))
            {
                throw new InvalidOperationException(ErrorMessages.ConnectionString.TopicNameMissing);
            }

            // The environment name is used as the subscription name under that topic, so each
            // environment reads its own subscription.
            var subscriptionName = environmentName;

            try
            {
                this.serviceBusClient = new ServiceBusClient(connectionString);

                // PrefetchCount 0 means a message is fetched only when the single processing slot
                // is free, so no extra messages wait locally while one is handled.
                var options = new ServiceBusProcessorOptions
                {
                    // Long-running jobs support
                    MaxConcurrentCalls = 1, // Process one message at a time
                    MaxAutoLockRenewalDuration = TimeSpan.FromMinutes(5), // Auto-renew lock
                    
                    ReceiveMode = ServiceBusReceiveMode.PeekLock, // At-least-once delivery semantics
                    PrefetchCount = 0
                };

                this.processor = this.serviceBusClient.CreateProcessor(entityPath, subscriptionName, options);
                
                // Both handlers are attached before StartProcessingAsync, because the processor
                // will not start without a message handler and an error handler.
                this.processor.ProcessMessageAsync += this.consumer.ProcessMessageAsync;
                this.processor.ProcessErrorAsync += this.consumer.ProcessErrorAsync;
                await this.processor.StartProcessingAsync(cancellationToken);

                lock (lockObject)
                {
                    this.isRunning = true;
                }
            }
            catch (Exception)
            {
                // Cleanup uses CancellationToken.None so that teardown of a half-built client or
                // processor still runs when the start was cancelled; the original exception is
                // then rethrown.
                await this.InternalStopAsync(CancellationToken.None);
                throw;
            }
        }

        /// <summary>
        /// Internal method to stop the consumer.
        /// </summary>
        private async Task InternalStopAsync(CancellationToken cancellationToken)
        {

            if (this.processor != null)
            {
                // The processor is stopped before its handlers are removed and it is disposed, and
                // then the client is disposed. Both fields are set to null so a later start builds
                // new ones.
                await this.processor.StopProcessingAsync(cancellationToken);
                this.processor.ProcessMessageAsync -= this.consumer.ProcessMessageAsync;
                this.processor.ProcessErrorAsync -= this.consumer.ProcessErrorAsync;
                await this.processor.DisposeAsync();
                this.processor = null;
            }

            if (this.serviceBusClient != null)
            {
                await this.serviceBusClient.DisposeAsync();
                this.serviceBusClient = null;
            }

            lock (this.lockObject)
            {
                this.isRunning = false;                
            }
        }

        /// <summary>
        /// Disposes of all resources used by the manager.
        /// </summary>
        public void Dispose()
        {
            // Blocks on StopAsync; when nothing is running it returns at once.
            this.StopAsync().GetAwaiter().GetResult();
        }
    }
}
