/*
 * Stand-in of the host platform's start-up, written for this repo (not the real platform): builds
 * the container the way the host does and runs the plug-in's startup tasks. Program and tests use
 * it alike.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.BootStrapper;
using Jalnotec.Core.Common;
using Jalnotec.Core.Interfaces.BootStrapper;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Core.Plugins.Utilities;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin.Builder;

namespace Jalnotec.Stubs.Host
{
    /// <summary>Builds the host's container and runs the plug-in's startup tasks.</summary>
    public static class HostBootstrapper
    {
        /// <summary>The plug-in assembly the host loads.</summary>
        public const string PluginAssemblyName = "Jalnotec.Pim.B2B.Subscriber";

        /// <summary>
        /// Builds the container: a new in-memory store seeded from seed.json beside the program,
        /// the host's own services, and every marked class of the plug-in.
        /// </summary>
        public static ServiceProvider BuildServiceProvider()
        {
            var store = new InMemoryStore();
            var seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
            if (File.Exists(seed))
            {
                store.Seed(File.ReadAllText(seed));
            }

            return new ServiceCollection()
                .AddSingleton(store)
                .AddSingleton<IUnitOfWorkFactory, UnitOfWorkFactory>()
                .AddSingleton<IEntityDefinitionProvider, EntityDefinitionProvider>()
                .AddSingleton<IScopedTaskRunner, ScopedTaskRunner>()
                .AddSingleton<IntegrationConnectorSettings>()
                .AddPluginClasses(Assembly.Load(PluginAssemblyName))
                .BuildServiceProvider();
        }

        /// <summary>Creates every startup task of the plug-in and runs them in BootStrapperOrder order.</summary>
        public static void RunStartupTasks(IServiceProvider services)
        {
            var app = new AppBuilder();
            using var config = new HttpConfiguration();
            var tasks = Assembly.Load(PluginAssemblyName).GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IStartupTask).IsAssignableFrom(t))
                .OrderBy(t => t.GetCustomAttribute<BootStrapperOrderAttribute>()?.Order ?? int.MaxValue);
            foreach (var type in tasks)
            {
                ((IStartupTask)ActivatorUtilities.CreateInstance(services, type)).Run(app, config);
            }
        }
    }
}
