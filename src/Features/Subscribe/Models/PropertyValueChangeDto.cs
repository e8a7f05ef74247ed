/*
 * One change to the values of a PIM property: an add, a delete, or a rename from an old to a new
 * value.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A property value change.
    /// </summary>
    public class PropertyValueChangeDto
    {
        /// <summary>
        /// True when the value was added.
        /// </summary>
        public bool IsAdd { get; set; }

        /// <summary>
        /// True when the value was deleted.
        /// </summary>
        public bool IsDelete { get; set; }

        /// <summary>
        /// The value before the change.
        /// </summary>
        public string? OldValue { get; set; }

        /// <summary>
        /// The value after the change.
        /// </summary>
        public string? NewValue { get; set; }

        /// <summary>
        /// The sort order of the value.
        /// </summary>
        public int DisplaySequence { get; set; }

        /// <summary>
        /// True when only the sort order changed.
        /// </summary>
        public bool ChangeDisplaySequenceOnly { get; set; }
    }
}
