/*
 * One row of the pimProductLookup table: a PIM product id and the product number it was stored
 * under.
 */
using System;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A PIM product lookup.
    /// </summary>
    public class PimProductLookupDto
    {
        /// <summary>
        /// The PIM product id.
        /// </summary>
        public Guid PimProductId { get; set; }

        /// <summary>
        /// The product number.
        /// </summary>
        public string ProductNumber { get; set; } = string.Empty;
    }
}
