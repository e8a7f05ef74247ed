/*
 * An image alt text in one language.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A translated alt text.
    /// </summary>
    public class TranslatedAssetAltTextDto
    {
        /// <summary>
        /// The language code.
        /// </summary>
        public string LanguageCode { get; set; } = string.Empty;

        /// <summary>
        /// The translated alt text.
        /// </summary>
        public string? AltText { get; set; }
    }
}
