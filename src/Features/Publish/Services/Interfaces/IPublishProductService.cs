/*
 * Contract for sending a publish request for one PIM product to the outbound queue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Publish.Services.Interfaces;

/// <summary>
/// Disposable because the implementation holds a Service Bus client. The first publish can throw
/// InvalidOperationException when the connection settings are invalid.
/// </summary>
public interface IPublishProductService : ISingletonLifetime, IDisposable
{
    /// <summary>
    ///     Publishes a product to Service Bus queue for PIM synchronization.
    /// </summary>
    /// <param name="pimProductId">The PIM product ID to publish.</param>
    /// <param name="token">Cancellation token to cancel the operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task PublishProductAsync(Guid pimProductId, CancellationToken token = default);
}
