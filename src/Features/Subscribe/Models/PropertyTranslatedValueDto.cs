/*
 * A translation of a PIM property's label (key "displayName") or of one of its values (the value
 * as key).
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A property translation.
    /// </summary>
    public class PropertyTranslatedValueDto
    {
        /// <summary>
        /// The language code.
        /// </summary>
        public string LanguageCode { get; set; } = string.Empty;

        /// <summary>
        /// "displayName" or the value translated.
        /// </summary>
        public string? TranslatedKey { get; set; }

        /// <summary>
        /// The translation.
        /// </summary>
        public string? TranslatedValue { get; set; }
    }
}
