/*
 * Stand-in of the host platform's common library, written for this repo (not the real platform):
 * string extensions, logging to the console, the clock and settings lookup.
 */
using System.Collections.Generic;
using System.Configuration;

namespace System
{
    /// <summary>String extensions the host keeps in namespace System.</summary>
    public static class StringExtensions
    {
        /// <summary>Compares two strings ordinally, ignoring case; two nulls are equal.</summary>
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Tells whether value contains part, ignoring case; false for a null value.</summary>
        public static bool ContainsIgnoreCase(this string value, string part)
        {
            return value != null && part != null && value.Contains(part, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns the value, or an empty string for null.</summary>
        public static string EmptyIfNull(this string value)
        {
            return value ?? string.Empty;
        }
    }
}

namespace Jalnotec.Common.Extensions
{
    using System;

    /// <summary>Sequence extensions.</summary>
    public static class EnumerableExtensions
    {
        /// <summary>Runs an action for every item, at once.</summary>
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}

namespace Jalnotec.Common.Logging
{
    using System;

    /// <summary>Gives a logger named after the object that logs.</summary>
    public static class LogHelper
    {
        /// <summary>Gets a logger for the given object's type.</summary>
        public static Logger For(object source)
        {
            return new Logger(source?.GetType().Name ?? "?");
        }
    }

    /// <summary>Writes warnings to standard output and errors to standard error.</summary>
    public sealed class Logger
    {
        private readonly string name;

        internal Logger(string name)
        {
            this.name = name;
        }

        /// <summary>Logs an error with an optional exception or detail text.</summary>
        public void Error(string message, object detail = null)
        {
            Console.Error.WriteLine($"{DateTime.Now:O} ERROR [{this.name}] {message}{(detail == null ? string.Empty : " " + detail)}");
        }

        /// <summary>Logs a warning.</summary>
        public void Warn(string message)
        {
            Console.Out.WriteLine($"{DateTime.Now:O} WARN [{this.name}] {message}");
        }
    }
}

namespace Jalnotec.Common.Providers
{
    using System;

    /// <summary>The host's clock; tests may replace Current.</summary>
    public class DateTimeProvider
    {
        /// <summary>Gets or sets the clock in use.</summary>
        public static DateTimeProvider Current { get; set; } = new DateTimeProvider();

        /// <summary>Gets the current local time.</summary>
        public virtual DateTimeOffset Now => DateTimeOffset.Now;
    }
}

namespace Jalnotec.Common.Helpers
{
    using System;

    /// <summary>Reads a setting: environment variable first, then the program's appSettings.</summary>
    public static class SettingsHelper
    {
        /// <summary>Gets the setting's value, or null when neither source has it.</summary>
        public static string Get(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? ConfigurationManager.AppSettings[key];
        }
    }
}
