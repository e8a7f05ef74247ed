/*
 * A product document from PIM.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A product document.
    /// </summary>
    public class ProductDocumentDto
    {
        /// <summary>
        /// The document name.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The document display name, used when the name is blank.
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// The description.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// The file URL.
        /// </summary>
        public string? ExternalFileUrl { get; set; }

        /// <summary>
        /// The document type.
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// The language code of the document.
        /// </summary>
        public string Language { get; set; } = string.Empty;
    }
}
