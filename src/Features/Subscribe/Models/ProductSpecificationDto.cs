/*
 * A product specification from PIM with its translations.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A product specification.
    /// </summary>
    public class ProductSpecificationDto
    {
        /// <summary>
        /// The specification name.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The HTML value, stored as content.
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// The sort order.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// The description.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// The translations of name and content.
        /// </summary>
        public List<ProductSpecificationTranslatedValueDto> TranslatedValues { get; set; } = new();
    }
}
