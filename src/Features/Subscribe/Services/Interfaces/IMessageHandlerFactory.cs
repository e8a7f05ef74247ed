using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

/// <summary>
/// Service locator factory for creating strongly-typed message handlers.
/// </summary>
public interface IMessageHandlerFactory : ISingletonLifetime
{
    /// <summary>
    /// Gets a message handler instance for the specified message type.
    /// </summary>
    /// <param name="messageType">The type of message handler to retrieve.</param>
    /// <returns>Message handler instance from the container.</returns>
    IMessageHandler? GetHandler(MessageType messageType);
}
