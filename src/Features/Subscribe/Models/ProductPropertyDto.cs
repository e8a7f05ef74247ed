/*
 * A product field value from PIM, with its translations.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A product field value.
    /// </summary>
    public class ProductPropertyDto
    {
        /// <summary>
        /// The product field the value goes to.
        /// </summary>
        public string IscField { get; set; } = string.Empty;

        /// <summary>
        /// The value.
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// The translations of the value.
        /// </summary>
        public List<ProductTranslatedValueDto> TranslatedValues { get; set; } = new();
    }
}
