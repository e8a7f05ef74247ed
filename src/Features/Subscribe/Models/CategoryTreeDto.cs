/*
 * Body of a CategoryTree message: one PIM category with the websites it belongs to, its attribute
 * properties, translations and image alt texts.
 */
using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A PIM category.
    /// </summary>
    public class CategoryTreeDto : ISynchronizationEntity
    {
        /// <summary>
        /// The PIM category id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The PIM id of the parent category, or null for a root category.
        /// </summary>
        public Guid? ParentId { get; set; }

        /// <summary>
        /// The category name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// True when the category was deleted in PIM.
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// The websites the category belongs to.
        /// </summary>
        public List<CategoryTreeWebsiteDto> Websites { get; set; } = new();

        /// <summary>
        /// The URL segment.
        /// </summary>
        public string? UrlSegment { get; set; }

        /// <summary>
        /// The sort order.
        /// </summary>
        public int DisplaySequence { get; set; }

        /// <summary>
        /// The small image URL.
        /// </summary>
        public string? ImageUrlSmall { get; set; }

        /// <summary>
        /// The large image URL.
        /// </summary>
        public string? ImageUrlLarge { get; set; }

        /// <summary>
        /// The original large image URL.
        /// </summary>
        public string? ImageUrlLargeOriginal { get; set; }

        /// <summary>
        /// The image alt text.
        /// </summary>
        public string? ImageAltText { get; set; }

        /// <summary>
        /// True when the category is left out of recommendations.
        /// </summary>
        public bool ExcludedFromDynamicRecommendations { get; set; }

        /// <summary>
        /// When the category becomes active.
        /// </summary>
        public DateTimeOffset? ActivateOn { get; set; }

        /// <summary>
        /// When the category stops being active.
        /// </summary>
        public DateTimeOffset? DeactivateOn { get; set; }

        /// <summary>
        /// The meta description.
        /// </summary>
        public string? MetaDescription { get; set; }

        /// <summary>
        /// The meta keywords.
        /// </summary>
        public string? MetaKeywords { get; set; }

        /// <summary>
        /// The Open Graph title.
        /// </summary>
        public string? OpenGraphTitle { get; set; }

        /// <summary>
        /// The Open Graph URL.
        /// </summary>
        public string? OpenGraphUrl { get; set; }

        /// <summary>
        /// The Open Graph image.
        /// </summary>
        public string? OpenGraphImage { get; set; }

        /// <summary>
        /// The page title.
        /// </summary>
        public string? PageTitle { get; set; }

        /// <summary>
        /// The HTML description, stored as content.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// The attribute properties linked to the category.
        /// </summary>
        public List<CategoryTreePropertyDto> Properties { get; set; } = new();

        /// <summary>
        /// The translated texts per language.
        /// </summary>
        public List<CategoryTreeTranslatedValueDto> TranslatedValues { get; set; } = new();

        /// <summary>
        /// The translated image alt texts per language.
        /// </summary>
        public List<TranslatedAssetAltTextDto> TranslatedAssetAltTexts { get; set; } = new();
    }
}
