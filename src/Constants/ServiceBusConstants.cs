namespace Jalnotec.Pim.B2B.Subscriber.Constants;

/// <summary>
/// Service Bus specific constants and configuration values.
/// </summary>
internal static class ServiceBusConstants
{
    /// <summary>
    /// Service Bus entity path prefix used in connection strings.
    /// </summary>
    public const string EntityPathPrefix = ";EntityPath=";

    /// <summary>
    /// Data synchronization topic prefix used in connection strings.
    /// </summary>
    public const string DataSynchronizationPrefix = "data-synchronization-";

    /// <summary>
    /// Production environment subscription name.
    /// </summary>
    public const string ProductionSubscription = "production";

    /// <summary>
    /// Sandbox environment subscription name.
    /// </summary>
    public const string SandboxSubscription = "sandbox";

    /// <summary>
    /// Service Bus message content types and properties.
    /// </summary>
    public static class MessageProperties
    {
        /// <summary>
        /// Default content type for JSON messages.
        /// </summary>
        public const string JsonContentType = "application/json";

        /// <summary>
        /// Subject for publish product messages.
        /// </summary>
        public const string PublishProductSubject = "PublishProduct";
    }

    /// <summary>
    /// Retry configuration constants.
    /// </summary>
    public static class RetryConfiguration
    {
        /// <summary>
        /// Maximum number of retry attempts.
        /// </summary>
        public const int MaxRetries = 3;

        /// <summary>
        /// Delay between retry attempts in seconds.
        /// </summary>
        public const int DelaySeconds = 1;

        /// <summary>
        /// Maximum delay between retry attempts in seconds.
        /// </summary>
        public const int MaxDelaySeconds = 30;
    }
}
