/*
 * The value a child product has for one variant property.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A child product's variant value.
    /// </summary>
    public class ProductVariantPropertyDto
    {
        /// <summary>
        /// The variant property name.
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// The value of the child product.
        /// </summary>
        public string? ProductVariantPropertyValue { get; set; }
    }
}
