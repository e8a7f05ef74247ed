/*
 * Joins the plug-in as the start does: the container of the host stand-in, with the Service Bus
 * and SQL Server replacements behind the settings. Most tests share one container and its
 * in-memory platform store; the start tests build their own.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Pim.B2B.Subscriber.Constants;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
using Jalnotec.Stubs.Host;
using Jalnotec.Stubs.ServiceBus;
using Jalnotec.Stubs.SqlServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnotec.Pim.B2B.Subscriber.Tests
{
    /// <summary>
    /// The replacements and the container shared by the tests.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>The outbound queue the tests' settings name.</summary>
        public const string OutboundQueue = "pim-publish-product";

        static TestHost()
        {
            Sql = SqlServerReplacement.Start(0, Path.Combine(Path.GetTempPath(), $"pim-{Guid.NewGuid():N}.db"));
            ServiceBus = ServiceBusReplacement.Start();
            Environment.SetEnvironmentVariable(ConnectionStringProvider.Key, Sql.ConnectionString);
            Environment.SetEnvironmentVariable(ConfigurationKeys.OutboundConnectionString, ServiceBus.ConnectionString(OutboundQueue));
            Services = HostBootstrapper.BuildServiceProvider();
        }

        /// <summary>Gets the SQL Server replacement.</summary>
        public static SqlServerReplacement Sql { get; }

        /// <summary>Gets the Service Bus replacement.</summary>
        public static ServiceBusReplacement ServiceBus { get; }

        /// <summary>Gets the host's container.</summary>
        public static ServiceProvider Services { get; }

        /// <summary>Gets a fresh entity management service to read what the handlers saved.</summary>
        public static IEntityManagementService Entities =>
            Services.CreateScope().ServiceProvider.GetRequiredService<IEntityManagementService>();

        /// <summary>Hands a message body to its handler, as the consumer does.</summary>
        public static Task<MessageProcessingResult> HandleAsync(MessageType messageType, object body)
        {
            var handler = Services.CreateScope().ServiceProvider.GetRequiredService<IMessageHandlerFactory>().GetHandler(messageType)!;
            return handler.ProcessMessageAsync(body as string ?? JsonSerializer.Serialize(body), default);
        }

        /// <summary>Sets an environment variable until the result is disposed.</summary>
        public static IDisposable Setting(string key, string? value) => new EnvironmentSetting(key, value);

        private sealed class EnvironmentSetting : IDisposable
        {
            private readonly string key;
            private readonly string? previous;

            public EnvironmentSetting(string key, string? value)
            {
                this.key = key;
                this.previous = Environment.GetEnvironmentVariable(key);
                Environment.SetEnvironmentVariable(key, value);
            }

            public void Dispose() => Environment.SetEnvironmentVariable(this.key, this.previous);
        }
    }
}
