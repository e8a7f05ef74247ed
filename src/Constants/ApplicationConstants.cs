namespace Jalnotec.Pim.B2B.Subscriber.Constants;

/// <summary>
/// Constants used throughout the PIM B2B Subscriber application.
/// </summary>
internal static class ApplicationConstants
{
    /// <summary>
    /// The default system user identifier used for PIM operations.
    /// </summary>
    public const string SystemUser = "PIM";
}
