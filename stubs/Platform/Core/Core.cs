/*
 * Stand-in of the host platform's core library, written for this repo (not the real platform):
 * dependency markers, startup tasks, scoped task runner, entity definitions, connection string and
 * integration settings, and the registration of a plug-in's classes by their markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Jalnotec.Core.Interfaces.Dependency
{
    /// <summary>Marks a service the host registers as a singleton.</summary>
    public interface ISingletonLifetime
    {
    }

    /// <summary>Marks a service the host registers once per scope.</summary>
    public interface IDependency
    {
    }

    /// <summary>Marks a service the host creates anew for every request.</summary>
    public interface IMultiInstanceDependency
    {
    }
}

namespace Jalnotec.Core.Interfaces.BootStrapper
{
    /// <summary>A task the host runs once at startup.</summary>
    public interface IStartupTask
    {
        /// <summary>Runs the task with the host's OWIN app and Web API configuration.</summary>
        void Run(Owin.IAppBuilder app, System.Web.Http.HttpConfiguration config);
    }
}

namespace Jalnotec.Core.BootStrapper
{
    /// <summary>Orders startup tasks: lower numbers run first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BootStrapperOrderAttribute : Attribute
    {
        /// <summary>Initializes a new instance with the given order.</summary>
        public BootStrapperOrderAttribute(int order)
        {
            this.Order = order;
        }

        /// <summary>Gets the order.</summary>
        public int Order { get; }
    }
}

namespace Jalnotec.Core.Common
{
    /// <summary>Runs work inside a dependency injection scope.</summary>
    public interface IScopedTaskRunner
    {
        /// <summary>Runs the work with the scope's service provider and disposes the scope after.</summary>
        Task RunAsync(Func<IServiceProvider, Task> work);
    }

    /// <summary>Runs work in a new scope of the host's container.</summary>
    public class ScopedTaskRunner : IScopedTaskRunner
    {
        private readonly IServiceScopeFactory scopeFactory;

        /// <summary>Initializes a new instance.</summary>
        public ScopedTaskRunner(IServiceScopeFactory scopeFactory)
        {
            this.scopeFactory = scopeFactory;
        }

        /// <inheritdoc />
        public async Task RunAsync(Func<IServiceProvider, Task> work)
        {
            await using var scope = this.scopeFactory.CreateAsyncScope();
            await work(scope.ServiceProvider);
        }
    }
}

namespace Jalnotec.Core.ApplicationDictionary
{
    using Jalnotec.Core.Interfaces.Providers;

    /// <summary>Describes an entity and its properties.</summary>
    public class EntityDefinitionDto
    {
        /// <summary>Gets or sets the entity name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the properties.</summary>
        public List<PropertyDefinitionDto> Properties { get; set; } = new List<PropertyDefinitionDto>();
    }

    /// <summary>Describes one property of an entity.</summary>
    public class PropertyDefinitionDto
    {
        /// <summary>Gets or sets the property name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the property type (string for custom properties).</summary>
        public Type PropertyType { get; set; }

        /// <summary>Gets or sets a value indicating whether this is a custom property.</summary>
        public bool IsCustomProperty { get; set; }
    }

    /// <summary>
    /// Builds entity definitions from the entity class by reflection, plus the custom properties
    /// configured for the entity (PropertyConfiguration rows with IsCustomProperty).
    /// </summary>
    public class EntityDefinitionProvider : IEntityDefinitionProvider
    {
        private readonly IUnitOfWorkFactory unitOfWorkFactory;

        /// <summary>Initializes a new instance.</summary>
        public EntityDefinitionProvider(IUnitOfWorkFactory unitOfWorkFactory)
        {
            this.unitOfWorkFactory = unitOfWorkFactory;
        }

        /// <inheritdoc />
        public EntityDefinitionDto GetByNameForRoles(string name, IList<string> roles)
        {
            var type = typeof(EntityBase).Assembly.GetType(typeof(EntityBase).Namespace + "." + name, false, true);
            if (type == null)
            {
                return null;
            }

            var definition = new EntityDefinitionDto { Name = type.Name };
            definition.Properties.AddRange(type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new PropertyDefinitionDto { Name = p.Name, PropertyType = p.PropertyType }));
            var unitOfWork = this.unitOfWorkFactory.GetUnitOfWork();
            var configuration = unitOfWork.GetRepository<EntityConfiguration>().GetTable().FirstOrDefault(c => c.Name.EqualsIgnoreCase(name));
            if (configuration != null)
            {
                definition.Properties.AddRange(unitOfWork.GetRepository<PropertyConfiguration>().GetTable()
                    .Where(p => p.EntityConfigurationId == configuration.Id && p.IsCustomProperty)
                    .Select(p => new PropertyDefinitionDto { Name = p.Name, PropertyType = typeof(string), IsCustomProperty = true }));
            }

            return definition;
        }
    }
}

namespace Jalnotec.Core.Interfaces.Providers
{
    using Jalnotec.Common.Helpers;
    using Jalnotec.Core.ApplicationDictionary;

    /// <summary>Gives entity definitions as seen by a set of roles.</summary>
    public interface IEntityDefinitionProvider
    {
        /// <summary>Gets the definition of the named entity, or null when there is none.</summary>
        EntityDefinitionDto GetByNameForRoles(string name, IList<string> roles);
    }

    /// <summary>Gives the database connection string from setting ConnectionStrings__Jalnotec.</summary>
    public class ConnectionStringProvider
    {
        /// <summary>The setting key: an environment variable, else an appSettings key.</summary>
        public const string Key = "ConnectionStrings__Jalnotec";

        /// <summary>Gets the provider.</summary>
        public static ConnectionStringProvider Current { get; } = new ConnectionStringProvider();

        /// <summary>Gets the connection string, or null when it is not set.</summary>
        public string ConnectionString => SettingsHelper.Get(Key);
    }
}

namespace Jalnotec.Core.SystemSetting.Groups.Integration
{
    /// <summary>The host's integration connector settings group; handlers receive it.</summary>
    public class IntegrationConnectorSettings
    {
    }
}

namespace Jalnotec.Core.Plugins.Utilities
{
    /// <summary>Registers a plug-in's classes the way the host does.</summary>
    public static class PluginRegistrar
    {
        /// <summary>
        /// Registers every concrete class of the assembly that carries a lifetime marker
        /// (ISingletonLifetime singleton, IDependency scoped, IMultiInstanceDependency transient)
        /// as itself and under each marked interface it implements, all resolving one registration.
        /// </summary>
        public static IServiceCollection AddPluginClasses(this IServiceCollection services, Assembly assembly)
        {
            var markers = new[] { typeof(ISingletonLifetime), typeof(IDependency), typeof(IMultiInstanceDependency) };
            var lifetimes = new[] { ServiceLifetime.Singleton, ServiceLifetime.Scoped, ServiceLifetime.Transient };
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                var index = Array.FindIndex(markers, m => m.IsAssignableFrom(type));
                if (index < 0)
                {
                    continue;
                }

                services.Add(new ServiceDescriptor(type, type, lifetimes[index]));
                foreach (var face in type.GetInterfaces().Where(i => !markers.Contains(i) && markers.Any(m => m.IsAssignableFrom(i))))
                {
                    services.Add(new ServiceDescriptor(face, sp => sp.GetRequiredService(type), lifetimes[index]));
                }
            }

            return services;
        }
    }
}
