/*
 * Body of a VariantType message: one PIM variant type with its properties and their values.
 */
using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A PIM variant type, mirrored onto a style class whose id is the PIM id.
    /// </summary>
    public class VariantTypeDto : ISynchronizationEntity
    {
        /// <summary>
        /// The PIM id, reused as the style class id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// True when the variant type was deleted in PIM.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The variant type name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The variant type description.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// The properties of the variant type.
        /// </summary>
        public List<VariantTypePropertyDto> VariantTypeProperties { get; set; } = new();
    }
}
