/*
 * One property of a PIM variant type, mirrored onto a style trait.
 */
using System;
using System.Collections.Generic;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A variant type property.
    /// </summary>
    public class VariantTypePropertyDto : ISynchronizationEntity
    {
        /// <summary>
        /// The PIM id, reused as the style trait id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The name shown for the property.
        /// </summary>
        public string PropertyDisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The position of the property.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// How the property is displayed.
        /// </summary>
        public VariantTypePropertyDisplayStyle DisplayStyle { get; set; }

        /// <summary>
        /// The text shown while nothing is selected.
        /// </summary>
        public string? UnselectedValue { get; set; }

        /// <summary>
        /// How many swatches are visible.
        /// </summary>
        public int NumberOfSwatchesVisible { get; set; }

        /// <summary>
        /// True when the swatch text is shown with the swatch.
        /// </summary>
        public bool ShowSwatchDescription { get; set; }

        /// <summary>
        /// The values of the property.
        /// </summary>
        public List<VariantTypePropertyValueDto> VariantTypePropertyValues { get; set; } = new();
    }
}
