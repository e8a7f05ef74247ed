namespace Jalnotec.Pim.B2B.Subscriber.Constants;

/// <summary>
/// Configuration keys used for PIM B2B Subscriber settings.
/// </summary>
internal static class ConfigurationKeys
{
    /// <summary>
    /// Base prefix for all PimSynchronization configuration keys.
    /// </summary>
    private const string BasePrefix = "PimSynchronization__";

    /// <summary>
    /// Configuration key for the inbound Service Bus connection string.
    /// Used for receiving messages from PIM.
    /// </summary>
    public const string InboundConnectionString = BasePrefix + "InboundConnectionString";

    /// <summary>
    /// Configuration key for the outbound Service Bus connection string.
    /// Used for sending messages to PIM.
    /// </summary>
    public const string OutboundConnectionString = BasePrefix + "OutboundConnectionString";

    /// <summary>
    /// Configuration key for enabling/disabling PIM synchronization.
    /// </summary>
    public const string IsEnabled = BasePrefix + "IsEnabled";

    /// <summary>
    /// Configuration key for the environment name used in PIM integration.
    /// </summary>
    public const string EnvironmentName = "Environment__Name";
}
