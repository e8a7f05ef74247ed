/*
 * Joins the plug-in as the start does: the container of the host stand-in, with the SQL Server
 * replacement behind the platform's connection string. Tests share one in-memory platform store.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
using Jalnotec.Stubs.Host;
using Jalnotec.Stubs.SqlServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnotec.Pim.B2B.Subscriber.Tests
{
    /// <summary>
    /// The container and the SQL Server replacement shared by the tests.
    /// </summary>
    internal static class TestHost
    {
        static TestHost()
        {
            Sql = SqlServerReplacement.Start(0, Path.Combine(Path.GetTempPath(), $"pim-{Guid.NewGuid():N}.db"));
            Environment.SetEnvironmentVariable(HostBootstrapper.ConnectionStringKey, Sql.ConnectionString);
            Services = HostBootstrapper.BuildServiceProvider();
        }

        /// <summary>Gets the SQL Server replacement.</summary>
        public static SqlServerReplacement Sql { get; }

        /// <summary>Gets the host's container.</summary>
        public static IServiceProvider Services { get; }

        /// <summary>Gets a fresh entity management service to read what the handlers saved.</summary>
        public static IEntityManagementService Entities =>
            Services.CreateScope().ServiceProvider.GetRequiredService<IEntityManagementService>();

        /// <summary>Hands a message body to its handler, as the consumer does.</summary>
        public static Task<MessageProcessingResult> HandleAsync(MessageType messageType, object body)
        {
            var handler = Services.GetRequiredService<IMessageHandlerFactory>().GetHandler(messageType)!;
            return handler.ProcessMessageAsync(JsonSerializer.Serialize(body), default);
        }
    }
}
