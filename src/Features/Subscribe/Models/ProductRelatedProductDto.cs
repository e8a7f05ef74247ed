/*
 * A product related to the product of the message, under a relationship name.
 */
using System;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A related product.
    /// </summary>
    public class ProductRelatedProductDto
    {
        /// <summary>
        /// The PIM id of the related product.
        /// </summary>
        public Guid RelatedProductId { get; set; }

        /// <summary>
        /// The product number of the related product.
        /// </summary>
        public string RelatedProductNumber { get; set; } = string.Empty;

        /// <summary>
        /// The relationship name.
        /// </summary>
        public string RelationshipName { get; set; } = string.Empty;
    }
}
