using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

/// <summary>
/// Service for consuming and processing service bus messages in B2B environments.
/// </summary>
public interface IServiceBusConsumer : ISingletonLifetime
{
    /// <summary>
    /// Handles processing of individual service bus messages.
    /// </summary>
    /// <param name="args">Event arguments containing the message to process.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task ProcessMessageAsync(ProcessMessageEventArgs args);

    /// <summary>
    /// Handles service bus processor errors.
    /// </summary>
    /// <param name="args">Event arguments containing error information.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task ProcessErrorAsync(ProcessErrorEventArgs args);
}
