/*
 * A variant property of a parent product that does not use variant types.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A variant property.
    /// </summary>
    public class VariantPropertyDto
    {
        /// <summary>
        /// The property description.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The property name shown.
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// The sort order.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// The values of the property.
        /// </summary>
        public List<VariantPropertyValueDto> VariantPropertyValues { get; set; } = new();
    }
}
