/*
 * Reads the synchronization and environment settings. For each key it checks a process environment
 * variable first and falls back to appSettings. Nothing is cached, so every call sees current
 * values.
 */
using System;
using System.Configuration;
using System.Globalization;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Configuration.Interfaces;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
using Jalnotec.Pim.B2B.Subscriber.Constants;

namespace Jalnotec.Pim.B2B.Subscriber.Configuration;

internal class ConfigurationProvider : IConfigurationProvider
{
    public ConfigurationProvider()
    {
    }

    public bool IsNetFrameworkTarget => true;

    public PimSynchronizationOptions GetSynchronizationOptions() => GetOptionsFromConfigurationManager();

    public string GetEnvironmentName()
    {
        // Only a null from both sources falls through to empty. An environment variable set to an
        // empty string wins over appSettings.
        var value = Environment.GetEnvironmentVariable(ConfigurationKeys.EnvironmentName)
            ?? ConfigurationManager.AppSettings[ConfigurationKeys.EnvironmentName]
            ?? string.Empty;
        // Case is ignored: 'Production' maps to the production subscription, 'QA' and 'Sandbox'
        // map to the sandbox one, and anything else, including no value, maps to an empty string.
        return value.ToLower(CultureInfo.InvariantCulture) switch
        {
            "production" => ServiceBusConstants.ProductionSubscription,
            "qa" or "sandbox" => ServiceBusConstants.SandboxSubscription,
            _ => string.Empty,
        };
    }

    private static PimSynchronizationOptions GetOptionsFromConfigurationManager()
    {
        // Either connection string may be null when neither source sets it, and callers do their
        // own checks.
        var inboundConnectionString = Environment.GetEnvironmentVariable(ConfigurationKeys.InboundConnectionString)
            ?? ConfigurationManager.AppSettings[ConfigurationKeys.InboundConnectionString];
        var outboundConnectionString = Environment.GetEnvironmentVariable(ConfigurationKeys.OutboundConnectionString)
            ?? ConfigurationManager.AppSettings[ConfigurationKeys.OutboundConnectionString];
        var enabledValue = Environment.GetEnvironmentVariable(ConfigurationKeys.IsEnabled)
            ?? ConfigurationManager.AppSettings[ConfigurationKeys.IsEnabled];

        // bool.TryParse ignores case, so 'True' enables synchronization. A missing or unparsable
        // value such as 'yes' or '1' leaves it off.
        return new PimSynchronizationOptions
        {
            InboundConnectionString = inboundConnectionString,
            IsEnabled = bool.TryParse(enabledValue, out var isEnabled) && isEnabled,
            OutboundConnectionString = outboundConnectionString,
        };
    }
}
