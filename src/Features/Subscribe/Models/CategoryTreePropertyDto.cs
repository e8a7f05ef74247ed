/*
 * An attribute property linked to a PIM category.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A category attribute property.
    /// </summary>
    public class CategoryTreePropertyDto
    {
        /// <summary>
        /// The property name.
        /// </summary>
        public string? PropertyName { get; set; }

        /// <summary>
        /// The property display name.
        /// </summary>
        public string? PropertyDisplayName { get; set; }

        /// <summary>
        /// True when the link was removed in PIM.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The position of the property in the category.
        /// </summary>
        public int SortOrder { get; set; }
    }
}
