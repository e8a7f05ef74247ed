/*
 * Maps each inbound message type to its handler class and resolves a handler instance from the
 * service provider on every request. The map is fixed at construction and holds four message
 * types.
 */
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

using Microsoft.Extensions.DependencyInjection;

using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    internal class MessageHandlerFactory : IMessageHandlerFactory, ISingletonLifetime
    {
        private IServiceProvider serviceProvider;
        private readonly Dictionary<MessageType, Type> handlerTypes;

        public MessageHandlerFactory(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            handlerTypes = new Dictionary<MessageType, Type>
            {
                { MessageType.Product, typeof(ProductMessageHandler) },
                { MessageType.Property, typeof(PropertyMessageHandler) },
                { MessageType.CategoryTree, typeof(CategoryTreeMessageHandler) },
                { MessageType.VariantType, typeof(VariantTypeMessageHandler) },
            };
        }

        public IMessageHandler GetHandler(MessageType messageType)
        {
            if (!this.handlerTypes.TryGetValue(messageType, out var handlerType))
            {
                // Any other message type throws ArgumentException. A mapped handler type that is
                // not registered makes GetRequiredService throw InvalidOperationException.
                throw new ArgumentException($"No handler found for message type: {messageType}");
            }

            // The handler's lifetime is decided by its container registration, not by this
            // factory.
            return (IMessageHandler)this.serviceProvider.GetRequiredService(handlerType);
        }
    }
}
