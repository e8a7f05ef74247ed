/*
 * Body of a Product message: one PIM product with everything the product handler syncs.
 */
using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models
{
    /// <summary>
    /// A PIM product.
    /// </summary>
    public class ProductDto : ISynchronizationEntity
    {
        /// <summary>
        /// The PIM product id.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The PIM id of the parent product, for a child (SKU).
        /// </summary>
        public Guid? ParentId { get; set; }

        /// <summary>
        /// The product number of the parent product.
        /// </summary>
        public string? Parent { get; set; }

        /// <summary>
        /// The PIM id of the default child product.
        /// </summary>
        public Guid? DefaultChildId { get; set; }

        /// <summary>
        /// The product number.
        /// </summary>
        public string ProductNumber { get; set; } = string.Empty;

        /// <summary>
        /// The product title.
        /// </summary>
        public string? ProductTitle { get; set; }

        /// <summary>
        /// The URL segment.
        /// </summary>
        public string? UrlSegment { get; set; }

        /// <summary>
        /// When the product stops being active.
        /// </summary>
        public DateTimeOffset? DeactivateOn { get; set; }

        /// <summary>
        /// The product field values.
        /// </summary>
        public List<ProductPropertyDto> Properties { get; set; } = new();

        /// <summary>
        /// The attributes and their values.
        /// </summary>
        public List<ProductAttributeDto> Attributes { get; set; } = new();

        /// <summary>
        /// The specifications.
        /// </summary>
        public List<ProductSpecificationDto> Specifications { get; set; } = new();

        /// <summary>
        /// The related products.
        /// </summary>
        public List<ProductRelatedProductDto> RelatedProducts { get; set; } = new();

        /// <summary>
        /// The images.
        /// </summary>
        public List<ProductImageDto> Images { get; set; } = new();

        /// <summary>
        /// The documents.
        /// </summary>
        public List<ProductDocumentDto> Documents { get; set; } = new();

        /// <summary>
        /// The PIM category ids the product is in.
        /// </summary>
        public List<Guid> Categories { get; set; } = new();

        /// <summary>
        /// The PIM id of the primary category.
        /// </summary>
        public Guid? PrimaryCategoryTreeId { get; set; }

        /// <summary>
        /// True when the product uses variant types.
        /// </summary>
        public bool IsSupportVariantTypes { get; set; }

        /// <summary>
        /// The variant type of the product.
        /// </summary>
        public Guid? VariantTypeId { get; set; }

        /// <summary>
        /// The variant properties, sent for a parent product.
        /// </summary>
        public List<VariantPropertyDto> VariantProperties { get; set; } = new();

        /// <summary>
        /// The variant values of a child product.
        /// </summary>
        public List<ProductVariantPropertyDto> ProductVariantProperties { get; set; } = new();

        /// <summary>
        /// The translations of built-in product fields.
        /// </summary>
        public List<SystemPropertyTranslatedValueDto> SystemPropertyTranslatedValues { get; set; } = new();
    }
}
