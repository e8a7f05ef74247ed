/*
 * Sends product-publish requests to a Service Bus queue as JSON messages. The client is built
 * lazily on the first publish. Building it checks the configuration, takes the queue name from the
 * outbound EntityPath and the tenant id from the inbound connection string, and stores both in
 * fields that every later publish reads. Each publish opens its own sender and sends one tenant
 * and product pair. Disposing closes the client only if a publish created it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Jalnotec.Common.Logging;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Configuration.Interfaces;
using Jalnotec.Pim.B2B.Subscriber.Constants;
using Jalnotec.Pim.B2B.Subscriber.Features.Publish.Models;
using Jalnotec.Pim.B2B.Subscriber.Features.Publish.Services.Interfaces;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
using Jalnotec.Pim.B2B.Subscriber.Extensions;
using System.Text.Json;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Publish.Services;

internal class PublishProductService : IPublishProductService
{
    /// <summary>
    /// Set only by CreateServiceBusClient, so it holds a value only after
    /// serviceBusClientLazy.Value has been read.
    /// </summary>
    private string queueName = null!;
    private Guid tenantId;

    private readonly Lazy<ServiceBusClient> serviceBusClientLazy;
    private readonly IConfigurationProvider configurationProvider;
    private bool disposed;

    public PublishProductService(IConfigurationProvider configurationProvider)
    {
        this.configurationProvider = configurationProvider;
        // A Lazy<T> built this way runs the factory once, even under concurrent first calls. If
        // the factory throws, it caches that exception, so a bad configuration fails every later
        // publish from this instance.
        this.serviceBusClientLazy = new Lazy<ServiceBusClient>(this.CreateServiceBusClient);
    }

    public async Task PublishProductAsync(Guid pimProductId, CancellationToken token = default)
    {
        // Must come before the sender is created, because reading Value on the first call is what
        // sets queueName and tenantId.
        var serviceBusClient = this.serviceBusClientLazy.Value;
        // Each call opens a sender and disposes it when the method ends, including when the send
        // throws.
        await using var sender = serviceBusClient.CreateSender(this.queueName);
        var publishProductDto = new PublishProductDto
        {
            TenantId = this.tenantId,
            ProductId = pimProductId,
        };
        // A fresh MessageId on each send means that, if duplicate detection is enabled on the
        // queue, two publishes of the same product are never treated as duplicates.
        var message = new ServiceBusMessage(JsonSerializer.Serialize(publishProductDto))
        {
            ContentType = ServiceBusConstants.MessageProperties.JsonContentType,
            MessageId = Guid.NewGuid().ToString(),
            Subject = ServiceBusConstants.MessageProperties.PublishProductSubject,
        };

        LogHelper.For(this).Error("[PIM-Connector] demo.", JsonSerializer.Serialize(publishProductDto));
        await sender.SendMessageAsync(message, token);
    }

    #region IDisposable

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // A second Dispose, or a call with disposing false, does nothing.
        if (!this.disposed && disposing)
        {
            // Only dispose if the ServiceBusClient was actually created
            if (this.serviceBusClientLazy.IsValueCreated)
            {
                // Blocks the calling thread until the asynchronous client disposal finishes.
                this.serviceBusClientLazy.Value?.DisposeAsync().AsTask().Wait();
            }

            this.disposed = true;
        }
    }

    #endregion

    private ServiceBusClient CreateServiceBusClient()
    {
        var options = this.configurationProvider.GetSynchronizationOptions();
        
        if (string.IsNullOrWhiteSpace(options.OutboundConnectionString))
        {
            throw new InvalidOperationException(ErrorMessages.ConnectionString.OutboundConnectionStringRequired);
        }

        // Only the prefix is checked here, so a string ending in ';EntityPath=' passes this check
        // and is rejected by the queue-name check below.
        if (!options.OutboundConnectionString.ContainsIgnoreCase(ServiceBusConstants.EntityPathPrefix))
        {
            throw new InvalidOperationException(ErrorMessages.ConnectionString.OutboundMissingEntityPath);
        }

        // If the inbound string has no EntityPath with the data-synchronization- prefix, the call
        // throws ArgumentException. If the suffix after that prefix is not a GUID, it returns
        // Guid.Empty, which the next check rejects.
        var extractedTenantId = options.InboundConnectionString.ExtractInboundInformation().tenantId;

        if (extractedTenantId == Guid.Empty)
        {
            throw new InvalidOperationException(ErrorMessages.ConnectionString.TenantIdIncorrect);
        }

        var extractedQueueName = options.OutboundConnectionString.ExtractOutboundQueueName();
        if (string.IsNullOrWhiteSpace(extractedQueueName))
        {
            throw new InvalidOperationException(ErrorMessages.ConnectionString.QueueNameMissing);
        }

        this.queueName = extractedQueueName;
        this.tenantId = extractedTenantId;

        LogHelper.For(this).Error($"[PIM-Connector] queuename={this.queueName} tenantid = {tenantId}.");

        // Retries each client operation up to 3 times, with exponential delays that start at 1
        // second and are capped at 30 seconds.
        var clientOptions = new ServiceBusClientOptions
        {
            RetryOptions = new ServiceBusRetryOptions
            {
                MaxRetries = ServiceBusConstants.RetryConfiguration.MaxRetries,
                Delay = TimeSpan.FromSeconds(ServiceBusConstants.RetryConfiguration.DelaySeconds),
                MaxDelay = TimeSpan.FromSeconds(ServiceBusConstants.RetryConfiguration.MaxDelaySeconds),
                Mode = ServiceBusRetryMode.Exponential,
            }
        };

        return new ServiceBusClient(options.OutboundConnectionString, clientOptions);
    }
}
