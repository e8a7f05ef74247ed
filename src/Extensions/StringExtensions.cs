/*
 * Cuts a string to the StringLength limit declared on the property a lambda selects, and leaves it
 * unchanged when no limit is found.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;

namespace Jalnotec.Pim.B2B.Subscriber.Extensions;

internal static class StringExtensions
{
    public static string? TruncateToMaxLength<T>(this string? value, Expression<Func<T, string>> propertySelector)
    {
        // Null, empty and whitespace-only strings are returned as they are, even when longer than
        // the limit.
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var maxLength = GetMaxLength(propertySelector);
        if (maxLength.HasValue && value!.Length > maxLength.Value)
        {
            // With a limit of 10, a 15-character value keeps its first 10 characters.
            return value.Substring(0, maxLength.Value);
        }

        return value;
    }

    private static int? GetMaxLength<T>(Expression<Func<T, string>> propertySelector)
    {
        // Only a direct member access such as x => x.Name yields a limit. Any other lambda body,
        // or a field, gives null and no truncation.
        if (propertySelector.Body is not MemberExpression memberExpression)
        {
            return null;
        }

        var propertyInfo = memberExpression.Member as PropertyInfo;
        var stringLengthAttribute = propertyInfo?.GetCustomAttribute<StringLengthAttribute>();

        return stringLengthAttribute?.MaximumLength;
    }
}
