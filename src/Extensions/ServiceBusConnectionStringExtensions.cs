/*
 * Pulls entity names out of Service Bus connection strings. Each pattern takes the text after the
 * first ';EntityPath=' up to the next semicolon or the end of the string, ignoring case.
 */
using System;
using System.Text.RegularExpressions;
using Jalnotec.Pim.B2B.Subscriber.Constants;

namespace Jalnotec.Pim.B2B.Subscriber.Extensions;

internal static class ServiceBusConnectionStringExtensions
{
    /// <summary>
    /// For '...;EntityPath=data-synchronization-abc;x=y' this captures 'abc'. The pattern needs the
    /// leading semicolon, so an EntityPath at the very start of the string never matches.
    /// </summary>
    private static readonly Regex InboundConnectionStringRegex = new Regex(
        Regex.Escape(ServiceBusConstants.EntityPathPrefix) + Regex.Escape(ServiceBusConstants.DataSynchronizationPrefix) + @"(.*?)(?:;|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex OutboundConnectionStringRegex = new Regex(
        Regex.Escape(ServiceBusConstants.EntityPathPrefix) + @"(.*?)(?:;|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static (string topicName, Guid tenantId) ExtractInboundInformation(this string connectionString)
    {
        var match = InboundConnectionStringRegex.Match(connectionString);
        if (!match.Success)
        {
            throw new ArgumentException(ErrorMessages.ConnectionString.ExtractionFailed, nameof(connectionString));
        }

        var tenantIdString = match.Groups[1].Value;

        // The topic name is rebuilt with the lowercase prefix, whatever case the input used. The
        // tenant is Guid.Empty when the captured suffix is not a GUID, and callers must reject
        // that.
        return (
            string.Concat(ServiceBusConstants.DataSynchronizationPrefix, tenantIdString),
            Guid.TryParse(tenantIdString, out var tenantId) ? tenantId : Guid.Empty
        );
    }

    public static string ExtractOutboundQueueName(this string connectionString)
    {
        var match = OutboundConnectionStringRegex.Match(connectionString);
        if (!match.Success)
        {
            throw new ArgumentException(ErrorMessages.ConnectionString.ExtractionFailed, nameof(connectionString));
        }

        return match.Groups[1].Value;
    }
}
