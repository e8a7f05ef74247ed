/*
 * Job 2: each setting comes from the environment variable first, then from appSettings.
 */
using Jalnotec.Pim.B2B.Subscriber.Configuration;
using Jalnotec.Pim.B2B.Subscriber.Constants;
using Xunit;

namespace Jalnotec.Pim.B2B.Subscriber.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void EnvironmentVariableWinsOverAppSettings()
        {
            // One provider serves all three blocks, so it has to read the settings on each call
            // rather than once when it is constructed.
            var provider = new ConfigurationProvider();
            // With both environment variables cleared, every value falls back to appSettings, and
            // the environment name then resolves to the sandbox subscription.
            using (TestHost.Setting(ConfigurationKeys.InboundConnectionString, null))
            using (TestHost.Setting(ConfigurationKeys.EnvironmentName, null))
            {
                Assert.Equal("from-app-settings", provider.GetSynchronizationOptions().InboundConnectionString);
                Assert.True(provider.GetSynchronizationOptions().IsEnabled);
                Assert.Equal(ServiceBusConstants.SandboxSubscription, provider.GetEnvironmentName());
            }

            using (TestHost.Setting(ConfigurationKeys.InboundConnectionString, "from-environment"))
            using (TestHost.Setting(ConfigurationKeys.IsEnabled, "yes"))
            using (TestHost.Setting(ConfigurationKeys.EnvironmentName, "PRODUCTION"))
            {
                Assert.Equal("from-environment", provider.GetSynchronizationOptions().InboundConnectionString);
                // The environment value wins even when it is not a boolean: "yes" reads as false
                // although appSettings gives true.
                Assert.False(provider.GetSynchronizationOptions().IsEnabled);
                // The name is matched regardless of case, so PRODUCTION maps to the production
                // subscription.
                Assert.Equal(ServiceBusConstants.ProductionSubscription, provider.GetEnvironmentName());
            }

            using (TestHost.Setting(ConfigurationKeys.EnvironmentName, "Staging"))
            {
                // Staging matches neither subscription and yields an empty string.
                Assert.Equal(string.Empty, provider.GetEnvironmentName());
            }
        }
    }
}
