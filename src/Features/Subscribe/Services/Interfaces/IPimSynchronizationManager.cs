/*
 * Contract for the lifecycle of the PIM synchronization consumer: start it with a connection
 * string and an environment name, stop it, or reconfigure it, which restarts it with new values.
 */
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

/// <summary>
/// StartAsync and ReconfigureAsync receive the connection string and environment name as arguments
/// instead of reading them. IConfigurationProvider supplies values of both kinds: the inbound
/// connection string from its options, and GetEnvironmentName, which yields 'production', 'sandbox'
/// or an empty string.
/// </summary>
public interface IPimSynchronizationManager : ISingletonLifetime
{
    /// <summary>
    /// Starts the PIM synchronization service bus consumer with the specified connection strings.
    /// Initializes the service bus client and begins processing PIM integration messages.
    /// </summary>
    /// <param name="connectionString">The connection string for service bus operations.</param>
    /// <param name="environmentName">The environment name to use for the session.</param>
    /// <param name="cancellationToken">Cancellation token to stop the start operation.</param>
    /// <returns>The completion when the consumer has been successfully started.</returns>
    Task StartAsync(
        string connectionString,
        string environmentName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the PIM synchronization service bus consumer.
    /// Stops processing messages and releases service bus resources.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop the stop operation.</param>
    /// <returns>The completion when the consumer has been successfully stopped.</returns>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Restarts the PIM synchronization consumer with updated configuration.
    /// </summary>
    /// <param name="connectionString">The connection string for service bus operations.</param>
    /// <param name="environmentName">The environment name to use for the new session.</param>
    /// <param name="cancellationToken">Cancellation token to stop the stop operation.</param>
    /// <returns>The completion when the consumer has been restarted.</returns>
    Task ReconfigureAsync(
        string connectionString,
        string environmentName,
        CancellationToken cancellationToken = default);
}
