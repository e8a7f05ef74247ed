/*
 * The texts of a PIM category in one language.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// Translated category texts.
    /// </summary>
    public class CategoryTreeTranslatedValueDto
    {
        /// <summary>
        /// The language code.
        /// </summary>
        public string LanguageCode { get; set; } = string.Empty;

        /// <summary>
        /// The translated name.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The translated URL segment.
        /// </summary>
        public string? UrlSegment { get; set; }

        /// <summary>
        /// The translated page title.
        /// </summary>
        public string? PageTitle { get; set; }

        /// <summary>
        /// The translated meta description.
        /// </summary>
        public string? MetaDescription { get; set; }

        /// <summary>
        /// The translated meta keywords.
        /// </summary>
        public string? MetaKeywords { get; set; }

        /// <summary>
        /// The translated Open Graph title.
        /// </summary>
        public string? OpenGraphTitle { get; set; }

        /// <summary>
        /// The translated Open Graph URL.
        /// </summary>
        public string? OpenGraphUrl { get; set; }

        /// <summary>
        /// The translated HTML description.
        /// </summary>
        public string? Description { get; set; }
    }
}
