/*
 * A product image from PIM with its translated alt texts.
 */
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A product image.
    /// </summary>
    public class ProductImageDto
    {
        /// <summary>
        /// The position of the image.
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// The asset type; "image" is a static image.
        /// </summary>
        public string? AssetType { get; set; }

        /// <summary>
        /// The image name.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The small image URL.
        /// </summary>
        public string? UrlSmall { get; set; }

        /// <summary>
        /// The medium image URL.
        /// </summary>
        public string? UrlMedium { get; set; }

        /// <summary>
        /// The large image URL.
        /// </summary>
        public string? UrlLarge { get; set; }

        /// <summary>
        /// The original image URL.
        /// </summary>
        public string? UrlOriginal { get; set; }

        /// <summary>
        /// The alt text.
        /// </summary>
        public string? AltText { get; set; }

        /// <summary>
        /// The translated alt texts.
        /// </summary>
        public List<ProductTranslatedValueDto> TranslatedAltTexts { get; set; } = new();
    }
}
