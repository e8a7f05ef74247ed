/*
 * Settings of the PIM synchronization, read by ConfigurationProvider.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// The PIM synchronization settings.
    /// </summary>
    public class PimSynchronizationOptions
    {
        /// <summary>
        /// True when synchronization is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// The Service Bus connection string of the inbound topic.
        /// </summary>
        public string? InboundConnectionString { get; set; }

        /// <summary>
        /// The Service Bus connection string of the outbound queue.
        /// </summary>
        public string? OutboundConnectionString { get; set; }
    }
}
