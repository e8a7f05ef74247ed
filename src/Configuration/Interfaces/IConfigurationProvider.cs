/*
 * Contract for reading the PIM synchronization settings and the environment name.
 * ConfigurationProvider rereads its sources on every call.
 */
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;

namespace Jalnotec.Pim.B2B.Subscriber.Configuration.Interfaces;

public interface IConfigurationProvider : ISingletonLifetime
{
    /// <summary>
    ///     Gets the synchronization options configured for the PIM synchronization feature.
    /// </summary>
    /// <return>A configured PimSynchronizationOptions instance.</return>
    PimSynchronizationOptions GetSynchronizationOptions();

    /// <summary>
    ///     Gets the dynamically configured environment name.
    /// </summary>
    /// <return>The environment name used for establishing connection.</return>
    string GetEnvironmentName();

    /// <summary>
    /// ConfigurationProvider returns true unconditionally.
    /// </summary>
    bool IsNetFrameworkTarget { get; }
}
