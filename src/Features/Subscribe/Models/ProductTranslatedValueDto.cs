/*
 * A product text in one language, used by product fields, attributes and image alt texts.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A translated product text.
    /// </summary>
    public class ProductTranslatedValueDto
    {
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
