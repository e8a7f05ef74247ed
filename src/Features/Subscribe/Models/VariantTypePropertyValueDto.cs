/*
 * One value of a PIM variant type property, mirrored onto a style trait value.
 */
using System;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A variant type property value.
    /// </summary>
    public class VariantTypePropertyValueDto : ISynchronizationEntity
    {
        /// <summary>
        /// The PIM id, reused as the style trait value id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The value.
        /// </summary>
        public string PropertyValue { get; set; } = string.Empty;

        /// <summary>
        /// The position of the value.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// The swatch text.
        /// </summary>
        public string? SwatchDescription { get; set; }

        /// <summary>
        /// The swatch colour, with or without a leading '#'.
        /// </summary>
        public string SwatchHexCode { get; set; } = string.Empty;

        /// <summary>
        /// The swatch image path.
        /// </summary>
        public string? SwatchImage { get; set; }

        /// <summary>
        /// The kind of swatch.
        /// </summary>
        public SwatchType SwatchType { get; set; }
    }
}
