/*
 * Stand-in of the host platform's entities, written for this repo (not the real platform): only
 * the properties the plug-in reads or sets, with their natural keys (NaturalKeyAttribute, read by
 * NaturalKeys()) and StringLength limits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Jalnotec.Core.Interfaces.Data;

namespace Jalnotec.Data.Entities
{
    /// <summary>Names an entity's natural key properties, in order.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NaturalKeyAttribute : Attribute
    {
        /// <summary>Initializes a new instance with the key property names.</summary>
        public NaturalKeyAttribute(params string[] names)
        {
            this.Names = names;
        }

        /// <summary>Gets the key property names.</summary>
        public string[] Names { get; }
    }

    /// <summary>Base of every entity: id and audit fields.</summary>
    public abstract class EntityBase : IBusinessObject
    {
        /// <inheritdoc />
        public Guid Id { get; set; }

        /// <inheritdoc />
        public string CreatedBy { get; set; }

        /// <inheritdoc />
        public DateTimeOffset CreatedOn { get; set; }

        /// <inheritdoc />
        public string ModifiedBy { get; set; }

        /// <inheritdoc />
        public DateTimeOffset ModifiedOn { get; set; }

        /// <summary>Copies the entity, as a unit of work's own copy of a saved row.</summary>
        internal virtual EntityBase Clone()
        {
            return (EntityBase)this.MemberwiseClone();
        }
    }

    /// <summary>A product.</summary>
    [NaturalKey(nameof(ErpNumber))]
    public class Product : EntityBase
    {
        private Dictionary<string, string> customProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Gets or sets the product number.</summary>
        [StringLength(50)]
        public string ErpNumber { get; set; }

        /// <summary>Gets or sets the name.</summary>
        [StringLength(100)]
        public string Name { get; set; }

        /// <summary>Gets or sets the short description.</summary>
        [StringLength(2048)]
        public string ShortDescription { get; set; }

        /// <summary>Gets or sets the URL segment.</summary>
        [StringLength(255)]
        public string UrlSegment { get; set; }

        /// <summary>Gets or sets when the product is deactivated.</summary>
        public DateTimeOffset? DeactivateOn { get; set; }

        /// <summary>Gets or sets the style parent's id.</summary>
        public Guid? StyleParentId { get; set; }

        /// <summary>Gets or sets the style parent.</summary>
        public Product StyleParent { get; set; }

        /// <summary>Gets or sets the style class id.</summary>
        public Guid? StyleClassId { get; set; }

        /// <summary>Gets or sets the content manager id.</summary>
        public Guid? ContentManagerId { get; set; }

        /// <summary>Gets or sets the content manager.</summary>
        public ContentManager ContentManager { get; set; }

        /// <summary>Gets or sets the vendor id.</summary>
        public Guid? VendorId { get; set; }

        /// <summary>Gets or sets the vendor.</summary>
        public Vendor Vendor { get; set; }

        /// <summary>Gets or sets the brand id.</summary>
        public Guid? BrandId { get; set; }

        /// <summary>Gets or sets the brand.</summary>
        public Brand Brand { get; set; }

        /// <summary>Gets or sets the product line id.</summary>
        public Guid? ProductLineId { get; set; }

        /// <summary>Gets or sets the product line.</summary>
        public ProductLine ProductLine { get; set; }

        /// <summary>Gets or sets the replacement product id.</summary>
        public Guid? ReplacementProductId { get; set; }

        /// <summary>Gets or sets the replacement product.</summary>
        public Product ReplacementProduct { get; set; }

        /// <summary>Sets a custom property.</summary>
        public void SetProperty(string name, string value)
        {
            this.customProperties[name] = value;
        }

        /// <summary>Gets a custom property, or null.</summary>
        public string GetProperty(string name)
        {
            return this.customProperties.TryGetValue(name, out var value) ? value : null;
        }

        /// <inheritdoc />
        internal override EntityBase Clone()
        {
            var copy = (Product)base.Clone();
            copy.customProperties = new Dictionary<string, string>(this.customProperties, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    /// <summary>A variant class.</summary>
    [NaturalKey(nameof(Name))]
    public class StyleClass : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        [StringLength(100)]
        public string Name { get; set; }

        /// <summary>Gets or sets the description.</summary>
        [StringLength(255)]
        public string Description { get; set; }

        /// <summary>Gets or sets a value indicating whether it is active.</summary>
        public bool IsActive { get; set; }
    }

    /// <summary>A variant trait of a style class.</summary>
    [NaturalKey(nameof(StyleClassId), nameof(Name))]
    public class StyleTrait : EntityBase
    {
        /// <summary>Gets or sets the style class id.</summary>
        public Guid StyleClassId { get; set; }

        /// <summary>Gets or sets the name.</summary>
        [StringLength(100)]
        public string Name { get; set; }

        /// <summary>Gets or sets the description.</summary>
        [StringLength(255)]
        public string Description { get; set; }

        /// <summary>Gets or sets the sort order.</summary>
        public int SortOrder { get; set; }

        /// <summary>Gets or sets the display type.</summary>
        public string DisplayType { get; set; }

        /// <summary>Gets or sets the text shown when nothing is selected.</summary>
        [StringLength(100)]
        public string UnselectedValue { get; set; }

        /// <summary>Gets or sets the number of swatches visible.</summary>
        public int NumberOfSwatchesVisible { get; set; }

        /// <summary>Gets or sets a value indicating whether text shows with the swatch.</summary>
        public bool DisplayTextWithSwatch { get; set; }
    }

    /// <summary>A value of a variant trait.</summary>
    [NaturalKey(nameof(StyleTraitId), nameof(Value))]
    public class StyleTraitValue : EntityBase
    {
        /// <summary>Gets or sets the trait id.</summary>
        public Guid StyleTraitId { get; set; }

        /// <summary>Gets or sets the value.</summary>
        [StringLength(100)]
        public string Value { get; set; }

        /// <summary>Gets or sets the description.</summary>
        [StringLength(255)]
        public string Description { get; set; }

        /// <summary>Gets or sets the sort order.</summary>
        public int SortOrder { get; set; }

        /// <summary>Gets or sets a value indicating whether it is the default.</summary>
        public bool IsDefault { get; set; }

        /// <summary>Gets or sets the swatch colour.</summary>
        public string SwatchColorValue { get; set; }

        /// <summary>Gets or sets the swatch image.</summary>
        public string SwatchImageValue { get; set; }

        /// <summary>Gets or sets the swatch type.</summary>
        public string SwatchType { get; set; }
    }

    /// <summary>Links a trait value to a product.</summary>
    [NaturalKey(nameof(StyleTraitValueId), nameof(ProductId))]
    public class StyleTraitValueProduct : EntityBase
    {
        /// <summary>Gets or sets the trait value id.</summary>
        public Guid StyleTraitValueId { get; set; }

        /// <summary>Gets or sets the product id.</summary>
        public Guid ProductId { get; set; }
    }

    /// <summary>A category of a website.</summary>
    [NaturalKey(nameof(WebsiteId), nameof(ParentId), nameof(Name))]
    public class Category : EntityBase
    {
        /// <summary>Gets or sets the website id.</summary>
        public Guid WebsiteId { get; set; }

        /// <summary>Gets or sets the parent category id.</summary>
        public Guid? ParentId { get; set; }

        /// <summary>Gets or sets the name.</summary>
        [StringLength(100)]
        public string Name { get; set; }

        /// <summary>Gets or sets the PIM category id.</summary>
        public Guid? PimCategoryId { get; set; }

        /// <summary>Gets or sets the short description.</summary>
        [StringLength(100)]
        public string ShortDescription { get; set; }

        /// <summary>Gets or sets the URL segment.</summary>
        public string UrlSegment { get; set; }

        /// <summary>Gets or sets the sort order.</summary>
        public int SortOrder { get; set; }

        /// <summary>Gets or sets the small image path.</summary>
        [StringLength(1024)]
        public string SmallImagePath { get; set; }

        /// <summary>Gets or sets the large image path.</summary>
        [StringLength(1024)]
        public string LargeImagePath { get; set; }

        /// <summary>Gets or sets the image alt text.</summary>
        [StringLength(2048)]
        public string ImageAltText { get; set; }

        /// <summary>Gets or sets a value indicating whether it is left out of recommendations.</summary>
        public bool ExcludeFromRecommendations { get; set; }

        /// <summary>Gets or sets when it is activated.</summary>
        public DateTimeOffset ActivateOn { get; set; }

        /// <summary>Gets or sets when it is deactivated.</summary>
        public DateTimeOffset? DeactivateOn { get; set; }

        /// <summary>Gets or sets the meta description.</summary>
        public string MetaDescription { get; set; }

        /// <summary>Gets or sets the meta keywords.</summary>
        public string MetaKeywords { get; set; }

        /// <summary>Gets or sets the Open Graph title.</summary>
        [StringLength(1024)]
        public string OpenGraphTitle { get; set; }

        /// <summary>Gets or sets the Open Graph URL.</summary>
        [StringLength(1024)]
        public string OpenGraphUrl { get; set; }

        /// <summary>Gets or sets the Open Graph image.</summary>
        [StringLength(1024)]
        public string OpenGraphImage { get; set; }

        /// <summary>Gets or sets the page title.</summary>
        [StringLength(1024)]
        public string PageTitle { get; set; }

        /// <summary>Gets or sets the content manager id.</summary>
        public Guid? ContentManagerId { get; set; }
    }

    /// <summary>Links an attribute type to a category.</summary>
    [NaturalKey(nameof(CategoryId), nameof(AttributeTypeId))]
    public class CategoryAttributeType : EntityBase
    {
        /// <summary>Gets or sets the category id.</summary>
        public Guid CategoryId { get; set; }

        /// <summary>Gets or sets the attribute type id.</summary>
        public Guid AttributeTypeId { get; set; }

        /// <summary>Gets or sets the sort order.</summary>
        public int SortOrder { get; set; }

        /// <summary>Gets or sets a value indicating whether it is active.</summary>
        public bool IsActive { get; set; }
    }

    /// <summary>Links a product to a category.</summary>
    [NaturalKey(nameof(CategoryId), nameof(ProductId))]
    public class CategoryProduct : EntityBase
    {
        /// <summary>Gets or sets the category id.</summary>
        public Guid CategoryId { get; set; }

        /// <summary>Gets or sets the product id.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Gets or sets a value indicating whether it is the primary category.</summary>
        public bool IsPrimaryCategory { get; set; }
    }

    /// <summary>A translated value of a field of another row.</summary>
    [NaturalKey(nameof(LanguageId), nameof(ParentTable), nameof(ParentId), nameof(Name))]
    public class TranslationProperty : EntityBase
    {
        /// <summary>Gets or sets the language id.</summary>
        public Guid LanguageId { get; set; }

        /// <summary>Gets or sets the table of the translated row.</summary>
        public string ParentTable { get; set; }

        /// <summary>Gets or sets the id of the translated row.</summary>
        public Guid ParentId { get; set; }

        /// <summary>Gets or sets the translated field's name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the translation.</summary>
        [StringLength(4000)]
        public string TranslatedValue { get; set; }
    }

    /// <summary>A dictionary translation of a keyword.</summary>
    [NaturalKey(nameof(LanguageId), nameof(Source), nameof(Keyword))]
    public class TranslationDictionary : EntityBase
    {
        /// <summary>Gets or sets the language id.</summary>
        public Guid? LanguageId { get; set; }

        /// <summary>Gets or sets the source, such as Attribute.</summary>
        public string Source { get; set; }

        /// <summary>Gets or sets the keyword.</summary>
        public string Keyword { get; set; }

        /// <summary>Gets or sets the translation.</summary>
        [StringLength(2048)]
        public string Translation { get; set; }
    }

    /// <summary>An attribute type.</summary>
    [NaturalKey(nameof(Name))]
    public class AttributeType : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the label.</summary>
        [StringLength(255)]
        public string Label { get; set; }

        /// <summary>Gets or sets a value indicating whether it is active.</summary>
        public bool IsActive { get; set; }

        /// <summary>Gets or sets a value indicating whether it filters.</summary>
        public bool IsFilter { get; set; }

        /// <summary>Gets or sets a value indicating whether it is compared.</summary>
        public bool IsComparable { get; set; }

        /// <summary>Gets or sets a value indicating whether it is searched.</summary>
        public bool IsSearchable { get; set; }

        /// <summary>Gets or sets a value indicating whether it shows on the product.</summary>
        public bool IncludeOnProduct { get; set; }
    }

    /// <summary>A value of an attribute type.</summary>
    [NaturalKey(nameof(AttributeTypeId), nameof(Value))]
    public class AttributeValue : EntityBase
    {
        /// <summary>Gets or sets the attribute type id.</summary>
        public Guid AttributeTypeId { get; set; }

        /// <summary>Gets or sets the value.</summary>
        public string Value { get; set; }

        /// <summary>Gets or sets the sort order.</summary>
        public int SortOrder { get; set; }

        /// <summary>Gets or sets a value indicating whether it is active.</summary>
        public bool IsActive { get; set; }
    }

    /// <summary>Links an attribute value to a product.</summary>
    [NaturalKey(nameof(ProductId), nameof(AttributeValueId))]
    public class ProductAttributeValue : EntityBase
    {
        /// <summary>Gets or sets the product id.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Gets or sets the attribute value id.</summary>
        public Guid AttributeValueId { get; set; }
    }

    /// <summary>Configuration of an entity.</summary>
    [NaturalKey(nameof(Name))]
    public class EntityConfiguration : EntityBase
    {
        /// <summary>Gets or sets the entity name, such as product.</summary>
        public string Name { get; set; }
    }

    /// <summary>Configuration of one property of an entity.</summary>
    [NaturalKey(nameof(EntityConfigurationId), nameof(Name))]
    public class PropertyConfiguration : EntityBase
    {
        /// <summary>Gets or sets the entity configuration id.</summary>
        public Guid EntityConfigurationId { get; set; }

        /// <summary>Gets or sets the property name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets a value indicating whether the PIM manages it.</summary>
        public bool SyncToPim { get; set; }

        /// <summary>Gets or sets a value indicating whether it is a custom property.</summary>
        public bool IsCustomProperty { get; set; }
    }

    /// <summary>A website.</summary>
    [NaturalKey(nameof(Name))]
    public class Website : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }
    }

    /// <summary>A language.</summary>
    [NaturalKey(nameof(LanguageCode))]
    public class Language : EntityBase
    {
        /// <summary>Gets or sets the code, such as en-us.</summary>
        public string LanguageCode { get; set; }

        /// <summary>Gets or sets a value indicating whether it is the default language.</summary>
        public bool IsDefault { get; set; }
    }

    /// <summary>A persona.</summary>
    [NaturalKey(nameof(Name))]
    public class Persona : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets a value indicating whether it is the default persona.</summary>
        public bool IsDefault { get; set; }
    }

    /// <summary>A vendor.</summary>
    [NaturalKey(nameof(VendorNumber))]
    public class Vendor : EntityBase
    {
        /// <summary>Gets or sets the vendor number.</summary>
        public string VendorNumber { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }
    }

    /// <summary>A brand.</summary>
    [NaturalKey(nameof(Name))]
    public class Brand : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the URL segment.</summary>
        public string UrlSegment { get; set; }

        /// <summary>Gets or sets the content manager id.</summary>
        public Guid? ContentManagerId { get; set; }
    }

    /// <summary>A product line of a brand.</summary>
    [NaturalKey(nameof(BrandId), nameof(Name))]
    public class ProductLine : EntityBase
    {
        /// <summary>Gets or sets the brand id.</summary>
        public Guid BrandId { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the URL segment.</summary>
        public string UrlSegment { get; set; }
    }

    /// <summary>Owns the content revisions of a row.</summary>
    [NaturalKey(nameof(Name))]
    public class ContentManager : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }
    }

    /// <summary>A content revision.</summary>
    [NaturalKey]
    public class Content : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the content manager id.</summary>
        public Guid ContentManagerId { get; set; }

        /// <summary>Gets or sets the HTML.</summary>
        public string Html { get; set; }

        /// <summary>Gets or sets the revision number.</summary>
        public int Revision { get; set; }

        /// <summary>Gets or sets the language id.</summary>
        public Guid LanguageId { get; set; }

        /// <summary>Gets or sets the persona id.</summary>
        public Guid PersonaId { get; set; }

        /// <summary>Gets or sets the device type.</summary>
        public string DeviceType { get; set; }

        /// <summary>Gets or sets when it was submitted for approval.</summary>
        public DateTimeOffset? SubmittedForApprovalOn { get; set; }

        /// <summary>Gets or sets when it was approved.</summary>
        public DateTimeOffset? ApprovedOn { get; set; }

        /// <summary>Gets or sets when it was published.</summary>
        public DateTimeOffset? PublishToProductionOn { get; set; }
    }

    /// <summary>A specification of a product.</summary>
    [NaturalKey(nameof(ProductId), nameof(CategoryId), nameof(Name))]
    public class Specification : EntityBase
    {
        /// <summary>Gets or sets the product id.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Gets or sets the category id.</summary>
        public Guid? CategoryId { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the description.</summary>
        [StringLength(2048)]
        public string Description { get; set; }

        /// <summary>Gets or sets the sort order.</summary>
        public decimal SortOrder { get; set; }

        /// <summary>Gets or sets a value indicating whether it is active.</summary>
        public bool IsActive { get; set; }

        /// <summary>Gets or sets the content manager id.</summary>
        public Guid? ContentManagerId { get; set; }
    }

    /// <summary>A list of system values.</summary>
    [NaturalKey(nameof(Name))]
    public class SystemList : EntityBase
    {
        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }
    }

    /// <summary>A value of a system list.</summary>
    [NaturalKey(nameof(SystemListId), nameof(Name))]
    public class SystemListValue : EntityBase
    {
        /// <summary>Gets or sets the system list id.</summary>
        public Guid SystemListId { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }
    }

    /// <summary>Links a related product to a product under a relationship.</summary>
    [NaturalKey(nameof(ProductId), nameof(RelatedProductId), nameof(SystemListValueId))]
    public class ProductRelatedProduct : EntityBase
    {
        /// <summary>Gets or sets the product id.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Gets or sets the related product id.</summary>
        public Guid RelatedProductId { get; set; }

        /// <summary>Gets or sets the relationship value id.</summary>
        public Guid SystemListValueId { get; set; }
    }

    /// <summary>An image of a product.</summary>
    [NaturalKey(nameof(ProductId), nameof(SortOrder))]
    public class ProductImage : EntityBase
    {
        /// <summary>Gets or sets the product id.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Gets or sets the position.</summary>
        public int SortOrder { get; set; }

        /// <summary>Gets or sets the image type.</summary>
        public string ImageType { get; set; }

        /// <summary>Gets or sets the name.</summary>
        [StringLength(255)]
        public string Name { get; set; }

        /// <summary>Gets or sets the small image path.</summary>
        [StringLength(1024)]
        public string SmallImagePath { get; set; }

        /// <summary>Gets or sets the medium image path.</summary>
        [StringLength(1024)]
        public string MediumImagePath { get; set; }

        /// <summary>Gets or sets the large image path.</summary>
        [StringLength(1024)]
        public string LargeImagePath { get; set; }

        /// <summary>Gets or sets the alt text.</summary>
        [StringLength(2048)]
        public string AltText { get; set; }
    }

    /// <summary>A document of a row.</summary>
    [NaturalKey(nameof(ParentId), nameof(Name))]
    public class Document : EntityBase
    {
        /// <summary>Gets or sets the owning row id.</summary>
        public Guid ParentId { get; set; }

        /// <summary>Gets or sets the owning table.</summary>
        public string ParentTable { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets the description.</summary>
        [StringLength(1024)]
        public string Description { get; set; }

        /// <summary>Gets or sets the file path.</summary>
        [StringLength(1024)]
        public string FilePath { get; set; }

        /// <summary>Gets or sets the document type.</summary>
        [StringLength(50)]
        public string DocumentType { get; set; }

        /// <summary>Gets or sets the language id.</summary>
        public Guid? LanguageId { get; set; }
    }
}

namespace Jalnotec.Data.Extensions
{
    using Jalnotec.Data.Entities;

    /// <summary>Entity type extensions.</summary>
    public static class TypeExtensions
    {
        /// <summary>Gets the natural key properties of an entity type, in order.</summary>
        public static IEnumerable<PropertyInfo> NaturalKeys(this Type type)
        {
            return (type.GetCustomAttribute<NaturalKeyAttribute>()?.Names ?? Array.Empty<string>()).Select(type.GetProperty);
        }
    }
}
