namespace Jalnotec.Pim.B2B.Subscriber.Constants;

/// <summary>
/// Error messages used throughout the PIM B2B Subscriber application.
/// </summary>
internal static class ErrorMessages
{
    /// <summary>
    /// Error messages for Service Bus connection string validation.
    /// </summary>
    public static class ConnectionString
    {
        /// <summary>
        /// Error message for missing inbound connection string.
        /// </summary>
        public const string InboundConnectionStringRequired = "Inbound connection string must be provided in ListenerOptions";

        /// <summary>
        /// Error message for invalid inbound connection string format.
        /// </summary>
        public const string InboundInvalidEntityPathPrefix = "Inbound connection string must contain an EntityPath with data-synchronization- prefix";

        /// <summary>
        /// Error message for missing outbound connection string.
        /// </summary>
        public const string OutboundConnectionStringRequired = "Outbound connection string must be provided in ListenerOptions";

        /// <summary>
        /// Error message for invalid outbound connection string format.
        /// </summary>
        public const string OutboundMissingEntityPath = "Outbound connection string must contain an EntityPath";

        /// <summary>
        /// Error message for missing topic name in connection string.
        /// </summary>
        public const string TopicNameMissing = "Topic name is missing from inbound connection string";

        /// <summary>
        /// Error message for missing queue name in connection string.
        /// </summary>
        public const string QueueNameMissing = "Queue name is missing from outbound connection string";

        /// <summary>
        /// Error message for invalid tenant ID.
        /// </summary>
        public const string TenantIdIncorrect = "Tenant Id is incorrect";

        /// <summary>
        /// Error message when connection string extraction fails.
        /// </summary>
        public const string ExtractionFailed = "Could not extract data from connection string";
    }

    /// <summary>
    /// Error messages for service initialization.
    /// </summary>
    public static class Initialization
    {
        /// <summary>
        /// Error message when service bus client is not properly configured.
        /// </summary>
        public const string ServiceNotConfigured = "Service is not properly configured. Please check configuration settings.";
    }

    /// <summary>
    /// Error messages for Service Bus queue validation.
    /// </summary>
    public static class QueueValidation
    {
        /// <summary>
        /// Error message when service is not properly initialized for queue validation.
        /// </summary>
        public const string ServiceNotInitialized = "Service is not properly initialized for queue validation";

        /// <summary>
        /// Error message when the specified entity does not exist.
        /// </summary>
        public const string EntityDoesNotExist = "The specified Service Bus entity '{0}' does not exist as either a queue or topic. Please ensure the entity exists before attempting to publish messages.";

        /// <summary>
        /// Error message when validation fails due to network or permission issues.
        /// </summary>
        public const string ValidationFailed = "Failed to validate existence of Service Bus entity '{0}'. This could be due to network issues, authentication problems, or insufficient permissions. Original error: {1}";
    }
}
