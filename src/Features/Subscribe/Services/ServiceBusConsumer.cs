/*
 * Receives each synchronization message from the processor that PimSynchronizationManager runs.
 * The message's Subject names its MessageType, as the outbound side marks its own messages. The
 * handler for that type processes the body, and its MessageProcessingResult decides whether the
 * message is completed, abandoned or dead-lettered. A message of an unknown type is dead-lettered,
 * and a handler that throws has its message abandoned so that Service Bus delivers it again.
 */
using System;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Jalnotec.Common.Logging;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    /// <summary>
    /// Hands each Service Bus message to its handler and settles it by the handler's result.
    /// </summary>
    internal class ServiceBusConsumer : IServiceBusConsumer
    {
        private readonly IMessageHandlerFactory messageHandlerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceBusConsumer"/> class.
        /// </summary>
        /// <param name="messageHandlerFactory">The handler factory.</param>
        public ServiceBusConsumer(IMessageHandlerFactory messageHandlerFactory)
        {
            this.messageHandlerFactory = messageHandlerFactory;
        }

        /// <inheritdoc />
        public async Task ProcessMessageAsync(ProcessMessageEventArgs args)
        {
            var message = args.Message;
            if (!Enum.TryParse<MessageType>(message.Subject, true, out var messageType) || !Enum.IsDefined(typeof(MessageType), messageType))
            {
                LogHelper.For(this).Error($"[PIM-Connector] Unknown message type \"{message.Subject}\" of message {message.MessageId}.");
                await args.DeadLetterMessageAsync(message, "UnknownMessageType", $"No handler for message type \"{message.Subject}\".", args.CancellationToken);
                return;
            }

            MessageProcessingResult result;
            try
            {
                var handler = this.messageHandlerFactory.GetHandler(messageType);
                result = handler == null
                    ? MessageProcessingResult.DeadLetter
                    : await handler.ProcessMessageAsync(message.Body.ToString(), args.CancellationToken);
            }
            catch (Exception exception)
            {
                LogHelper.For(this).Error($"[PIM-Connector] Failed to process {messageType} message {message.MessageId}.", exception);
                result = MessageProcessingResult.Abandon;
            }

            switch (result)
            {
                case MessageProcessingResult.Complete:
                    await args.CompleteMessageAsync(message, args.CancellationToken);
                    break;
                case MessageProcessingResult.Abandon:
                    await args.AbandonMessageAsync(message, cancellationToken: args.CancellationToken);
                    break;
                default:
                    await args.DeadLetterMessageAsync(message, cancellationToken: args.CancellationToken);
                    break;
            }
        }

        /// <inheritdoc />
        public Task ProcessErrorAsync(ProcessErrorEventArgs args)
        {
            LogHelper.For(this).Error($"[PIM-Connector] Service Bus error ({args.ErrorSource}) on {args.EntityPath}.", args.Exception);
            return Task.CompletedTask;
        }
    }
}
