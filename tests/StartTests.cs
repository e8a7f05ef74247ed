/*
 * Jobs 1, 3 and 4: the host runs the startup task, the manager listens on the topic subscription,
 * and the consumer settles each message by its handler's result.
 */
using System;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.B2B.Subscriber.Constants;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
using Jalnotec.Stubs.Host;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalnotec.Pim.B2B.Subscriber.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Upper bound for waiting until a receiver attaches and until the subscription drains.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task StartedHostListensAndSettlesEachMessageByItsResult()
        {
            // A fresh topic per test keeps the active and dead-letter counts limited to this
            // test's own messages.
            var topic = $"data-synchronization-{Guid.NewGuid()}";
            var subscription = $"{topic}/Subscriptions/{ServiceBusConstants.SandboxSubscription}";
            // The inbound connection string names the topic; with no environment name set, the
            // manager listens on the sandbox subscription.
            using var inbound = TestHost.Setting(ConfigurationKeys.InboundConnectionString, TestHost.ServiceBus.ConnectionString(topic));
            using var services = HostBootstrapper.BuildServiceProvider();
            HostBootstrapper.RunStartupTasks(services);
            // Messages are sent only once the manager's receiver is attached to the subscription.
            await TestHost.ServiceBus.WaitForReceiverAsync(subscription, Wait);

            var styleClassId = Guid.NewGuid();
            await using (var client = new ServiceBusClient(TestHost.ServiceBus.ConnectionString(topic)))
            await using (var sender = client.CreateSender(topic))
            {
                // The valid VariantType message is completed and its style class is written. The
                // Order subject has no handler and the Property body is not JSON, so those two are
                // dead-lettered, which gives the count of 2 below.
                await sender.SendMessageAsync(new ServiceBusMessage($"{{\"Id\":\"{styleClassId}\",\"Name\":\"Sizes {styleClassId}\"}}") { Subject = "VariantType" });
                await sender.SendMessageAsync(new ServiceBusMessage("{}") { Subject = "Order" });
                await sender.SendMessageAsync(new ServiceBusMessage("not json") { Subject = "Property" });
            }

            // Polls every 50 ms until the subscription has no active messages or Wait runs out;
            // the asserts after StopAsync then report whatever was left.
            for (var deadline = DateTime.UtcNow + Wait; TestHost.ServiceBus.ActiveCount(subscription) > 0 && DateTime.UtcNow < deadline;)
            {
                await Task.Delay(50);
            }

            await services.GetRequiredService<IPimSynchronizationManager>().StopAsync();
            Assert.Equal(0, TestHost.ServiceBus.ActiveCount(subscription));
            Assert.Equal(2, TestHost.ServiceBus.DeadLetterCount(subscription));
            // The style class is read through a scope of the same provider that the consumer used.
            var entities = services.CreateScope().ServiceProvider.GetRequiredService<IEntityManagementService>();
            Assert.Equal($"Sizes {styleClassId}", entities.GetEntity<StyleClass>(styleClassId)?.Name);
        }

        /// <summary>
        /// Either turning synchronization off or blanking the outbound connection string must keep
        /// the host from listening, even with a valid inbound topic.
        /// </summary>
        [Theory]
        [InlineData(ConfigurationKeys.IsEnabled, "false")]
        [InlineData(ConfigurationKeys.OutboundConnectionString, "")]
        public async Task HostDoesNotListenWhenDisabledOrASettingIsMissing(string key, string value)
        {
            var topic = $"data-synchronization-{Guid.NewGuid()}";
            using var inbound = TestHost.Setting(ConfigurationKeys.InboundConnectionString, TestHost.ServiceBus.ConnectionString(topic));
            using var missing = TestHost.Setting(key, value);
            await AssertNoListenerAsync(topic);
        }

        [Fact]
        public async Task StartFailureIsLoggedNotThrown()
        {
            // The topic lacks the data-synchronization- prefix, so the manager refuses to start.
            var topic = $"orders-{Guid.NewGuid()}";
            using var inbound = TestHost.Setting(ConfigurationKeys.InboundConnectionString, TestHost.ServiceBus.ConnectionString(topic));
            // RunStartupTasks must return without throwing, and the failure shows only as the
            // missing listener.
            await AssertNoListenerAsync(topic);
        }

        [Fact]
        public async Task ManagerRefusesASecondStartAndReconfiguresOntoAnotherTopic()
        {
            var first = $"data-synchronization-{Guid.NewGuid()}";
            var second = $"data-synchronization-{Guid.NewGuid()}";
            using var services = HostBootstrapper.BuildServiceProvider();
            var manager = services.GetRequiredService<IPimSynchronizationManager>();
            await manager.StartAsync(TestHost.ServiceBus.ConnectionString(first), ServiceBusConstants.ProductionSubscription);
            try
            {
                // A second StartAsync on a running manager throws InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartAsync(TestHost.ServiceBus.ConnectionString(first), ServiceBusConstants.ProductionSubscription));
                // ReconfigureAsync moves the running manager onto the second topic and the sandbox
                // subscription without an explicit stop.
                await manager.ReconfigureAsync(TestHost.ServiceBus.ConnectionString(second), ServiceBusConstants.SandboxSubscription);
                await TestHost.ServiceBus.WaitForReceiverAsync($"{second}/Subscriptions/{ServiceBusConstants.SandboxSubscription}", Wait);
            }
            finally
            {
                // Stopping in finally keeps the listener from outliving a failed assertion.
                await manager.StopAsync();
            }
        }

        /// <summary>
        /// Builds and starts a separate host, then expects no receiver on the topic's sandbox
        /// subscription within one second, which WaitForReceiverAsync reports by throwing
        /// TimeoutException.
        /// </summary>
        private static async Task AssertNoListenerAsync(string topic)
        {
            using var services = HostBootstrapper.BuildServiceProvider();
            HostBootstrapper.RunStartupTasks(services);
            await Assert.ThrowsAsync<TimeoutException>(() => TestHost.ServiceBus.WaitForReceiverAsync($"{topic}/Subscriptions/{ServiceBusConstants.SandboxSubscription}", TimeSpan.FromSeconds(1)));
        }
    }
}
