/*
 * A value of a parent product's variant property.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A variant property value.
    /// </summary>
    public class VariantPropertyValueDto
    {
        /// <summary>
        /// The value.
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// True for the default value.
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// The sort order.
        /// </summary>
        public int SortOrder { get; set; }
    }
}
