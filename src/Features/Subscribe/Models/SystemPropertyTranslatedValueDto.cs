/*
 * A translation of a built-in product field (ProductTitle or UrlSegment).
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A built-in field translation.
    /// </summary>
    public class SystemPropertyTranslatedValueDto
    {
        /// <summary>
        /// The field name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The language code.
        /// </summary>
        public string LanguageCode { get; set; } = string.Empty;

        /// <summary>
        /// The translated text.
        /// </summary>
        public string? Value { get; set; }
    }
}
