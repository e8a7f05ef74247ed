/*
 * Stand-in of the host platform's integration field mapping, written for this repo (not the real
 * platform): sets a built-in entity property by name.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Jalnotec.Core.Interfaces.Data;

namespace Jalnotec.Integration.WebService.PlugIns.Postprocessor.FieldMap
{
    /// <summary>Sets entity properties from integration field values.</summary>
    public static class FieldMapHelper
    {
        /// <summary>
        /// Sets the named property (name ignoring case). A string is converted to the property type
        /// (blank gives null or the default); an entity sets a navigation property and its Id
        /// property beside it.
        /// </summary>
        public static void SetPropertyValue(Type type, object entity, string propertyName, object value, IFormatProvider formatProvider)
        {
            var property = type.GetProperties().FirstOrDefault(p => p.Name.EqualsIgnoreCase(propertyName))
                ?? throw new ArgumentException($"{type.Name} has no property {propertyName}.", nameof(propertyName));
            if (value is string text && property.PropertyType != typeof(string))
            {
                value = string.IsNullOrWhiteSpace(text)
                    ? null
                    : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, formatProvider as CultureInfo ?? CultureInfo.InvariantCulture, text);
            }

            if (value == null && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
            {
                value = Activator.CreateInstance(property.PropertyType);
            }

            property.SetValue(entity, value);
            if (typeof(IBusinessObject).IsAssignableFrom(property.PropertyType))
            {
                type.GetProperty(property.Name + "Id")?.SetValue(entity, (value as IBusinessObject)?.Id);
            }
        }
    }
}
