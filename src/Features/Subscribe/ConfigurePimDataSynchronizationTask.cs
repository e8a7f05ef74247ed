/*
 * Starts the inbound PIM synchronization listener once during site startup. Run reads the
 * synchronization options and environment name, checks them with ShouldStartSynchronization, and
 * then calls the synchronization manager's StartAsync inside a scope from the scoped task runner.
 * Any failure is logged and not rethrown, so site startup continues without the listener.
 */
using System;

using Jalnotec.Common.Logging;
using Jalnotec.Core.BootStrapper;
using Jalnotec.Core.Common;
using Jalnotec.Core.Interfaces.BootStrapper;
using Jalnotec.Pim.B2B.Subscriber.Configuration.Interfaces;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

using Microsoft.Extensions.DependencyInjection;

using Owin;

using System.Web.Http;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe
{
	[BootStrapperOrder(158)]
	public class ConfigurePimDataSynchronizationTask : IStartupTask
	{
		private readonly IConfigurationProvider configurationProvider;
		private readonly IPimSynchronizationManager synchronizationManager;
		private readonly IScopedTaskRunner scopedTaskRunner;

		public ConfigurePimDataSynchronizationTask(
			IConfigurationProvider configurationProvider,
			IPimSynchronizationManager synchronizationManager,
			IScopedTaskRunner scopedTaskRunner)
		{
			this.configurationProvider = configurationProvider;
			this.synchronizationManager = synchronizationManager;
			this.scopedTaskRunner = scopedTaskRunner;
		}

		public void Run(IAppBuilder app, HttpConfiguration config)
		{
			try
			{
				var options = configurationProvider.GetSynchronizationOptions();
				var environmentName = configurationProvider.GetEnvironmentName();

				if (!ShouldStartSynchronization(options, environmentName))
				{
					return;
				}

				// GetAwaiter().GetResult() blocks the startup thread until the processor has
				// started or thrown, so a start failure reaches the catch below.
				scopedTaskRunner.RunAsync(async _ =>
				{
					await synchronizationManager.StartAsync(options.InboundConnectionString, environmentName);
				}).GetAwaiter().GetResult();
			}
			catch (Exception exception)
			{
				LogHelper.For(this).Error("[NewPIMConnector] Failed to start PIM data synchronization.", exception);
			}
		}

		/// <summary>
		/// All five checks must pass. The outbound connection string is required here even though
		/// only the inbound one is passed to StartAsync.
		/// </summary>
		private static bool ShouldStartSynchronization(
			PimSynchronizationOptions? options,
			string environmentName)
		{
			return options is not null
				&& options.IsEnabled
				&& !string.IsNullOrWhiteSpace(options.InboundConnectionString)
				&& !string.IsNullOrWhiteSpace(options.OutboundConnectionString)
				&& !string.IsNullOrWhiteSpace(environmentName);
		}
	}
}
