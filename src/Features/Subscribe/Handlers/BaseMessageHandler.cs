/*
 * Base of the four message handlers. ProcessMessageAsync(string) reads the JSON body into TDto
 * with System.Text.Json and hands it to the handler's own ProcessMessageAsync(TDto). A body that
 * can't be read as TDto is logged and dead-lettered, since sending it again would not help. It
 * also builds the attribute type keys that the Property, CategoryTree and Product handlers share.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Common.Logging;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers
{
    /// <summary>
    /// Deserializes a message body into <typeparamref name="TDto"/> and processes it.
    /// </summary>
    /// <typeparam name="TDto">The message model.</typeparam>
    internal abstract class BaseMessageHandler<TDto> : IMessageHandler
        where TDto : class
    {
        /// <summary>
        /// Property names ignore case, and enums may come as names or numbers.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseMessageHandler{TDto}"/> class.
        /// </summary>
        /// <param name="integrationConnectorSettings">The connector settings.</param>
        protected BaseMessageHandler(IntegrationConnectorSettings integrationConnectorSettings)
        {
            this.IntegrationConnectorSettings = integrationConnectorSettings;
        }

        /// <summary>
        /// Gets the connector settings.
        /// </summary>
        protected IntegrationConnectorSettings IntegrationConnectorSettings { get; }

        /// <inheritdoc />
        public async Task<MessageProcessingResult> ProcessMessageAsync(string message, CancellationToken cancellationToken)
        {
            TDto? dto;
            try
            {
                dto = JsonSerializer.Deserialize<TDto>(message, SerializerOptions);
            }
            catch (JsonException exception)
            {
                LogHelper.For(this).Error($"[PIM-Connector] Unable to read the message as {typeof(TDto).Name}.", exception);
                return MessageProcessingResult.DeadLetter;
            }

            if (dto == null)
            {
                LogHelper.For(this).Error($"[PIM-Connector] The message holds no {typeof(TDto).Name}.");
                return MessageProcessingResult.DeadLetter;
            }

            return await this.ProcessMessageAsync(dto, cancellationToken);
        }

        /// <summary>
        /// Processes one message model.
        /// </summary>
        /// <param name="dto">The message model.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>How the message is settled.</returns>
        protected abstract Task<MessageProcessingResult> ProcessMessageAsync(TDto dto, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the attribute type key of a property: its name, or its display name when the name
        /// is blank, or an empty string when both are blank.
        /// </summary>
        /// <param name="name">The property name.</param>
        /// <param name="displayName">The property display name.</param>
        /// <returns>The attribute type key.</returns>
        protected static string GetAttributeKey(string? name, string? displayName)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name!;
            }

            return string.IsNullOrWhiteSpace(displayName) ? string.Empty : displayName!;
        }

        /// <summary>
        /// Gets the attribute type keys of properties given as parallel name and display name
        /// sequences.
        /// </summary>
        /// <param name="names">The property names.</param>
        /// <param name="displayNames">The property display names, in the same order.</param>
        /// <returns>One key per property.</returns>
        protected static IEnumerable<string> GetAttributeKeys(IEnumerable<string?> names, IEnumerable<string?> displayNames)
        {
            return names.Zip(displayNames, GetAttributeKey).ToList();
        }
    }
}
