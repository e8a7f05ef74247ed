/*
 * Plain data carrier: a required language code plus optional translated name and content.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    public class ProductSpecificationTranslatedValueDto
    {
        /// <summary>
        /// Defaults to empty, so a new instance never starts with null here.
        /// </summary>
        public string LanguageCode { get; set; } = string.Empty;

        public string? TranslatedName { get; set; }

        public string? TranslatedContent { get; set; }
    }
}
