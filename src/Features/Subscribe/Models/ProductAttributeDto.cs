/*
 * A product attribute from PIM with its values and translations.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A product attribute.
    /// </summary>
    public class ProductAttributeDto
    {
        /// <summary>
        /// The attribute name.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The attribute display name.
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// True when the attribute is a filter.
        /// </summary>
        public bool IsFilter { get; set; }

        /// <summary>
        /// True when the attribute is comparable.
        /// </summary>
        public bool IsComparable { get; set; }

        /// <summary>
        /// True when the attribute is searchable.
        /// </summary>
        public bool IsSearchable { get; set; }

        /// <summary>
        /// True when the attribute is shown on the product.
        /// </summary>
        public bool IncludeOnProduct { get; set; }

        /// <summary>
        /// The attribute values of the product.
        /// </summary>
        public List<string> Values { get; set; } = new();

        /// <summary>
        /// The translations.
        /// </summary>
        public List<ProductTranslatedValueDto> TranslatedValues { get; set; } = new();
    }
}
