/*
 * Handler contract: takes a raw message body as a string and returns a MessageProcessingResult for
 * it.
 */
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers;

/// <summary>
/// Interface that extends IMultiInstanceDependency to provide message processing capabilities.
/// Used for creating strongly-typed message handlers that can be dynamically created and injected.
/// </summary>
public interface IMessageHandler : IMultiInstanceDependency
{
    /// <summary>
    /// The body arrives as plain text, and parsing it is left to each handler.
    /// </summary>
    Task<MessageProcessingResult> ProcessMessageAsync(string message, CancellationToken cancellationToken);
}
