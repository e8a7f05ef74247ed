/*
 * Body of a Property message: a PIM property, renamed, changed or deleted, with its value changes
 * and translations.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A PIM property.
    /// </summary>
    public class PropertyDto
    {
        /// <summary>
        /// The product field the property maps to; "_Attribute" makes it an attribute type.
        /// </summary>
        public string? MappedToField { get; set; }

        /// <summary>
        /// The name before the change.
        /// </summary>
        public string? OldName { get; set; }

        /// <summary>
        /// The display name before the change.
        /// </summary>
        public string? OldDisplayName { get; set; }

        /// <summary>
        /// The name after the change.
        /// </summary>
        public string? NewName { get; set; }

        /// <summary>
        /// The display name after the change.
        /// </summary>
        public string? NewDisplayName { get; set; }

        /// <summary>
        /// True when the property was deleted in PIM.
        /// </summary>
        public bool IsDeleted { get; set; }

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
        /// True when PIM manages the mapped product field.
        /// </summary>
        public bool IsExternallyManaged { get; set; }

        /// <summary>
        /// The value changes, applied in order.
        /// </summary>
        public List<PropertyValueChangeDto> ValueChanges { get; set; } = new();

        /// <summary>
        /// The translations of the label and values.
        /// </summary>
        public List<PropertyTranslatedValueDto> TranslatedValues { get; set; } = new();
    }
}
