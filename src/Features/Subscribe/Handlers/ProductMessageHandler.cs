/*
 * Brings one commerce product in line with a single PIM product message. ProcessMessageAsync first
 * loads the stored PIM-id-to-product-number lookups and the languages. It then gets or creates the
 * product and its style parent and runs the steps for properties, attributes, specifications,
 * related products, images, documents, categories, variants and system translations in that order.
 * Each step reads, creates or batch-deletes entities through entityManagementService. Every step
 * shares one lookup dictionary, which GetOrCreateProduct extends with new or renamed numbers.
 * After a single SaveChangesAsync the lookups are written and, in production only, the product is
 * republished.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    using global::System.Data;
    using global::System.Data.SqlClient;
    using global::System.Linq;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::System.Web;

    using Jalnotec.Common.Extensions;
    using Jalnotec.Common.Logging;
    using Jalnotec.Core.ApplicationDictionary;
    using Jalnotec.Core.SystemSetting.Groups.Integration;
    using Jalnotec.Data.Entities;
    using Jalnotec.Integration.WebService.PlugIns.Postprocessor.FieldMap;
    using Jalnotec.Pim.B2B.Subscriber.Configuration.Interfaces;
    using Jalnotec.Pim.B2B.Subscriber.Constants;
    using Jalnotec.Pim.B2B.Subscriber.Extensions;
    using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
    using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
    using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
    using Jalnotec.Pim.B2B.Subscriber.Features.Publish.Services.Interfaces;

    /// <summary>
    /// ProcessMessageAsync does the work for each ProductDto payload, and every other member is a
    /// private step or helper that it calls, directly or through another step.
    /// </summary>
    internal class ProductMessageHandler : BaseMessageHandler<ProductDto>
    {
        /// <summary>
        /// PIM field name that is routed to the product's ContentManager property rather than to a
        /// property of the same name, and whose translations become content instead of
        /// TranslationProperty rows.
        /// </summary>
        private const string ProductContentPropertyName = "ProductContent";
        /// <summary>
        /// ImageType values written to ProductImage: an asset whose type is "image" gets Static,
        /// and every other asset type gets 360.
        /// </summary>
        public const string ImageTypeStatic             = "Static";
        public const string ImageType360                = "360";
        /// <summary>
        /// ParentTable and Name values that scope TranslationProperty rows: product rows use
        /// "product", specification rows "specification" and image rows "productImage", while Name
        /// holds the translated field, such as shortDescription, altText or name.
        /// </summary>
        public const string ProductImageTable           = "productImage";
        public const string ProductTable                = "product";
        public const string SpecificationTable          = "specification";
        public const string ShortDescription            = "shortDescription";
        public const string AltText                     = "altText";
        public const string Name                        = "name";

        /// <summary>
        /// Dependencies shared by every step; entityManagementService is the single route used to
        /// read, create and batch-delete commerce entities, and the handler calls its
        /// SaveChangesAsync once, after all steps have run.
        /// </summary>
        private readonly IntegrationConnectorSettings integrationConnectorSettings;
        private readonly IPimProductLookupService     pimProductLookupService;
        private readonly IEntityManagementService     entityManagementService;
        private readonly IContentService              contentService;
        private readonly IPublishProductService       publishProductService;
        /// <summary>
        /// Supplies the environment name that decides whether the product is republished after
        /// saving.
        /// </summary>
        private readonly IConfigurationProvider configurationProvider;

        /// <summary>
        /// The connector settings are handed to the base handler and also kept in a field of this
        /// class; the other services are only stored.
        /// </summary>
        public ProductMessageHandler(
            IntegrationConnectorSettings integrationConnectorSettings,
            IPimProductLookupService pimProductLookupService,
            IEntityManagementService entityManagementService,
            IContentService contentService,
            IPublishProductService publishProductService,
            IConfigurationProvider configurationProvider)
            : base(integrationConnectorSettings)
        {
            this.integrationConnectorSettings = integrationConnectorSettings;
            this.pimProductLookupService = pimProductLookupService;
            this.entityManagementService = entityManagementService;
            this.contentService = contentService;
            this.publishProductService = publishProductService;
            this.configurationProvider = configurationProvider;
        }

        /// <summary>
        /// Runs the whole sync for one message and returns Complete once changes are saved; an
        /// exception from any step leaves this method, so the lookups are not written and the
        /// product is not published in that case.
        /// </summary>
        protected override async Task<MessageProcessingResult> ProcessMessageAsync(ProductDto pimProduct, CancellationToken cancellationToken)
        {
            // Gathers every PIM id the message can name (the product, its parent, its default
            // child and each related product) so one lookup query covers them all; null ids are
            // dropped.
            var pimProductIds = new Guid?[] { pimProduct.Id, pimProduct.ParentId, pimProduct.DefaultChildId }
                .Where(id => id.HasValue)
                .Select(id => id.Value)
                .Concat(pimProduct.RelatedProducts.Select(x => x.RelatedProductId))
                .ToArray();

            // Maps each known PIM id to its stored product number and an empty NewProductNumber;
            // ids with no stored lookup are absent until GetOrCreateProduct adds them. Example: id
            // A stored as "ABC-1" starts as ("ABC-1", "").
            var pimProductLookups = (await pimProductLookupService.GetPimProductLookups(pimProductIds))
                .ToDictionary(x => x.PimProductId, x => (ProductNumber: x.ProductNumber, NewProductNumber: string.Empty));
            // Languages keyed by code; every step below skips a translation whose code is not a
            // key here, and ToDictionary throws if two languages share a code.
            var languages = entityManagementService.GetEntities<Language>().ToDictionary(x => x.LanguageCode);
            // doGetForUpdate makes the main product go through AddSystemProperties even when its
            // number is unchanged; parent and related products fetched later go through it only
            // when renamed.
            var product = this.GetOrCreateProduct(pimProductLookups, pimProduct.Id, pimProduct.ProductNumber, doGetForUpdate: true);
            // Overwrites the placeholder Name, ShortDescription and UrlSegment that
            // GetOrCreateProduct gives a new product; the truncations limit the text to the
            // maximum length of the named property.
            product.ErpNumber = product.Name = pimProduct.ProductNumber;
            product.ShortDescription = pimProduct.ProductTitle.TruncateToMaxLength<Product>(x => x.ShortDescription);
            product.UrlSegment = pimProduct.UrlSegment.TruncateToMaxLength<Product>(x => x.UrlSegment);
            product.DeactivateOn = pimProduct.DeactivateOn;

            // If the PIM product has a parent, this product is a child (SKU) of that parent
            if (pimProduct.ParentId.HasValue && !string.IsNullOrWhiteSpace(pimProduct.Parent))
            {
                // The parent is resolved through the same lookup dictionary, so a parent not yet
                // in the catalog is created as a stub named after its number, and its lookup is
                // saved with this product's. Setting StyleParent as well as StyleParentId lets the
                // child variant step read the parent's ErpNumber.
                var parent = this.GetOrCreateProduct(pimProductLookups, pimProduct.ParentId.Value, pimProduct.Parent);
                product.StyleParentId = parent.Id;
                product.StyleParent = parent;
            }
            else
            {
                // A null StyleParentId is what makes ProcessVariantTypes treat the product as a
                // parent; a message with a ParentId but a blank Parent name also ends up here.
                product.StyleParentId = null;
            }

            // Every step below reads product.Id, so for a new product that id is used before
            // SaveChangesAsync runs; ProcessVariantTypes must follow the parent handling above
            // because it branches on StyleParentId. A step given an empty list removes its rows,
            // except properties and system translations, which leave existing data as it is.
            this.ProcessProperties(product, pimProduct.Properties.ToArray(), languages);
            this.ProcessAttributes(product.Id, pimProduct.Attributes.ToArray(), languages);
            this.ProcessSpecifications(product.Id, pimProduct.Specifications.ToArray(), languages);
            this.ProcessRelatedProducts(product.Id, pimProduct.RelatedProducts.ToArray(), pimProductLookups);
            this.ProcessImages(product.Id, pimProduct.Images.ToArray(), languages);
            this.ProcessDocuments(product.Id, pimProduct.Documents.ToArray(), languages);
            this.ProcessCategories(product.Id, pimProduct.Categories.ToArray(), pimProduct.PrimaryCategoryTreeId);
            this.ProcessVariantTypes(product, pimProduct.IsSupportVariantTypes, pimProduct.VariantTypeId, pimProduct.VariantProperties.ToArray(), pimProduct.ProductVariantProperties.ToArray());
            this.ProcessSystemTranslationProperties(product.Id, pimProduct.SystemPropertyTranslatedValues.ToArray(), languages);

            // Saves all changes once; the lookup write and the publish come after it, so they run
            // only when the save succeeds.
            await entityManagementService.SaveChangesAsync(cancellationToken);

            // Writes the lookups in two groups. Entries with no stored number were added during
            // this message and are inserted with their new number. Entries with a stored number
            // and a non-empty new number were renamed and are updated. Example: ("", "XYZ-9") is
            // inserted as XYZ-9, ("ABC-1", "ABC-2") is updated to ABC-2, and ("ABC-1", "") is left
            // out.
            pimProductLookupService.SaveProductLookups(
                pimProductLookups.Where(x => string.IsNullOrWhiteSpace(x.Value.ProductNumber)).Select(x => new PimProductLookupDto { PimProductId = x.Key, ProductNumber = x.Value.NewProductNumber }).ToList(),
                pimProductLookups.Where(x => !string.IsNullOrWhiteSpace(x.Value.ProductNumber) && !string.IsNullOrWhiteSpace(x.Value.NewProductNumber)).Select(x => new PimProductLookupDto { PimProductId = x.Key, ProductNumber = x.Value.NewProductNumber }).ToList());

            // Only an environment named production, in any letter case, republishes the product,
            // and it is published by its PIM id rather than its commerce id.
            var environmentName = this.configurationProvider.GetEnvironmentName();
            if (environmentName.EqualsIgnoreCase(ServiceBusConstants.ProductionSubscription))
            {
                await publishProductService.PublishProductAsync(pimProduct.Id, cancellationToken);
            }

            return MessageProcessingResult.Complete;
        }

        /// <summary>
        /// Finds the commerce product for a PIM id, first by the stored lookup number and, if the
        /// PIM number has since changed, by the new number; if neither exists, it creates one named
        /// after the PIM number. Example: lookup ("ABC-1", ""), message number "ABC-2": an
        /// existing ABC-1 gets ErpNumber ABC-2, otherwise ABC-2 is tried, and the lookup becomes
        /// ("ABC-1", "ABC-2").
        /// </summary>
        private Product GetOrCreateProduct(Dictionary<Guid, (string ProductNumber, string NewProductNumber)> pimProductLookups, Guid pimProductId, string pimProductNumber, bool doGetForUpdate = false)
        {
            var pimProductExists = pimProductLookups.ContainsKey(pimProductId);
            // With no stored lookup, the product is looked up by the PIM number itself, so a
            // product already in the catalog under that number is matched rather than duplicated.
            var product = this.entityManagementService.GetEntity<Product>(pimProductExists ? pimProductLookups[pimProductId].ProductNumber : pimProductNumber);
            if (pimProductExists && product == null && !pimProductLookups[pimProductId].ProductNumber.EqualsIgnoreCase(pimProductNumber))
            {
                // This PIM product number was changed, so find (just in-case we previously processed it) based on new number:
                product = this.entityManagementService.GetEntity<Product>(pimProductNumber);
            }

            if (product == null)
            {
                product = this.entityManagementService.CreateEntity<Product>(pimProductNumber);
                // A new product uses its number as placeholder text for UrlSegment,
                // ShortDescription and Name.
                product.UrlSegment = product.ShortDescription = product.Name = pimProductNumber;
            }
            else
            {
                // Compared without regard to case, so a change only in letter case leaves
                // ErpNumber as it was, and UpdatePimProductLookups does not count it as a rename
                // either.
                var productNumberChanged = !product.ErpNumber.EqualsIgnoreCase(pimProductNumber);
                if (productNumberChanged)
                {
                    product.ErpNumber = pimProductNumber;
                }

                if (doGetForUpdate || productNumberChanged)
                {
                    // The main product always goes through AddSystemProperties(isNew: false), the
                    // call this handler makes on every existing entity it changes; a parent or
                    // related product goes through it only when its number changed.
                    product.AddSystemProperties(isNew: false);
                }
            }

            // Records the id in the shared dictionary so it is included in the lookups written
            // after SaveChangesAsync.
            UpdatePimProductLookups(pimProductLookups, pimProductId, pimProductNumber);

            return product;
        }

        /// <summary>
        /// Adds an unknown id with an empty stored number and the PIM number as the new one. For a
        /// known id whose stored number differs from the PIM number (ignoring case), it records the
        /// PIM number beside the old one. A matching number leaves the entry as it is, so it is not
        /// written again.
        /// </summary>
        private static void UpdatePimProductLookups(Dictionary<Guid, (string ProductNumber, string NewProductNumber)> pimProductLookups, Guid pimProductId, string pimProductNumber)
        {
            if (!pimProductLookups.ContainsKey(pimProductId))
            {
                // Record saves to DB at the end of the handler; however multiple handlers can be executed at the same time, and we don't want to process the same PIM product at the same time:
                pimProductLookups.Add(pimProductId, (string.Empty, pimProductNumber));
                return;
            }

            if (!pimProductLookups[pimProductId].ProductNumber.EqualsIgnoreCase(pimProductNumber))
            {
                // This indicates the product number has changed, so we need to register the new number (and we keep the old number alongside it):
                pimProductLookups[pimProductId] = (pimProductLookups[pimProductId].ProductNumber, pimProductNumber);
            }
        }

        /// <summary>
        /// Copies each PIM field onto the product property of the same name, matched ignoring case,
        /// and skips fields the product definition does not know. It also syncs the per-language
        /// TranslationProperty rows for those fields. An empty list does nothing, so existing
        /// values and translations stay.
        /// </summary>
        private void ProcessProperties(Product product, IReadOnlyCollection<ProductPropertyDto> properties, Dictionary<string, Language> languages)
        {
            if (properties.Count == 0)
            {
                return;
            }

            var productEntityDefinition = this.entityManagementService.GetEntityDefinition<Product>();
            var iscFields = properties.Select(x => x.IscField).ToArray();
            // Loads only those translation rows of the product whose Name is one of the incoming
            // field names; rows for fields absent from this message are never touched.
            var translationProperties = this.entityManagementService.GetEntities<TranslationProperty>(x => x.ParentTable == ProductTable && x.ParentId == product.Id && iscFields.Contains(x.Name)).ToList();

            List<Guid> deletingTranslationPropertyIds = new List<Guid>();
            foreach (var property in properties)
            {
                // ProductContent is renamed to ContentManager so that it is found in the entity
                // definition; every other field keeps its own name.
                var propertyName = property.IscField.EqualsIgnoreCase(ProductContentPropertyName) ? "ContentManager" : property.IscField;
                var propertyDefinition = productEntityDefinition.Properties.FirstOrDefault(o => o.Name.EqualsIgnoreCase(propertyName));
                if (propertyDefinition == null)
                {
                    // An unknown field is skipped entirely, translations included.
                    continue;
                }

                // Entity-typed properties come back as entities, or as null when blank; every
                // other property comes back as the raw string.
                var propertyValue = this.GetPropertyValue(productEntityDefinition, propertyDefinition, property.Value, properties);
                if (propertyDefinition.PropertyType == typeof(ContentManager))
                {
                    // Content is written only when the product already has a ContentManagerId; a
                    // product without one gets no content from this message.
                    if (product.ContentManagerId != null)
                    {
                        this.contentService.CreateContent(product.ContentManagerId.Value, propertyValue?.ToString() ?? string.Empty);
                    }
                }
                else if (propertyDefinition.IsCustomProperty)
                {
                    // Custom properties are stored as strings, so an entity result is stored
                    // through its ToString and a null result is passed as null.
                    product.SetProperty(propertyName, propertyValue?.ToString());
                }
                else
                {
                    // Built-in properties go through FieldMapHelper, which is given either the
                    // string or the entity object returned by GetPropertyValue.
                    FieldMapHelper.SetPropertyValue(typeof(Product), product, propertyName, propertyValue, null);
                }

                // ProductContent translations become language-specific content rather than
                // TranslationProperty rows, and the loop then moves on to the next field.
                if (property.IscField.EqualsIgnoreCase(ProductContentPropertyName))
                {
                    foreach (var translation in property.TranslatedValues)
                    {
                        if (!languages.TryGetValue(translation.LanguageCode, out var language))
                        {
                            continue;
                        }

                        if (product.ContentManagerId != null)
                        {
                            this.contentService.CreateContent(product.ContentManagerId.Value, translation.Value, language.Id);
                        }
                    }

                    continue;
                }

                // Per language, a missing row is created only for non-blank text, an existing row
                // is queued for deletion when the text is blank, and changed text is overwritten;
                // identical text leaves the row as it is. New rows join the local list, so a
                // second translation for the same language and field updates that row instead of
                // creating another.
                foreach (var translation in property.TranslatedValues)
                {
                    if (!languages.TryGetValue(translation.LanguageCode, out var language))
                    {
                        continue;
                    }

                    var translatedValue = translation.Value.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                    var translationProperty = translationProperties.FirstOrDefault(x => x.LanguageId == language.Id && x.Name == property.IscField);
                    if (translationProperty == null)
                    {
                        if (!string.IsNullOrWhiteSpace(translatedValue))
                        {
                            translationProperty = this.entityManagementService.CreateEntity<TranslationProperty>(language.Id, ProductTable, product.Id, property.IscField);
                            translationProperty.TranslatedValue = translatedValue;
                            translationProperties.Add(translationProperty);
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(translatedValue))
                    {
                        deletingTranslationPropertyIds.Add(translationProperty.Id);
                    }
                    else if (translationProperty.TranslatedValue != translatedValue)
                    {
                        translationProperty.TranslatedValue = translatedValue;
                        translationProperty.AddSystemProperties(isNew: false);
                    }
                }
            }

            // Removes the translation rows that were queued as blank during the loop.
            this.entityManagementService.BatchDelete<TranslationProperty>(
                x => deletingTranslationPropertyIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Turns a PIM field value into what the product property expects: a Vendor, Brand,
        /// ProductLine or replacement Product found or created from the value, or the plain string
        /// for any other property. A null value counts as empty, and a blank value for any
        /// entity-typed property yields null, so the reference is cleared.
        /// </summary>
        private object GetPropertyValue(EntityDefinitionDto productEntityDefinition, PropertyDefinitionDto propertyDefinition, string propertyValue, IReadOnlyCollection<ProductPropertyDto> properties)
        {
            if (propertyValue == null)
            {
                propertyValue = string.Empty;
            }

            // A null definition arrives here only from the ProductLine case below, when the
            // product entity has no Brand property.
            if (propertyDefinition == null)
            {
                return null;
            }

            if (typeof(EntityBase).IsAssignableFrom(propertyDefinition.PropertyType) && string.IsNullOrWhiteSpace(propertyValue))
            {
                return null;
            }

            if (propertyDefinition.PropertyType == typeof(Vendor))
            {
                // Vendors are looked up or created using the value as their number, and the name
                // is then always reset to the vendor number.
                var vendor = this.entityManagementService.GetEntity<Vendor>(propertyValue);
                if (vendor != null)
                {
                    vendor.AddSystemProperties(isNew: false);
                }
                else
                {
                    vendor = this.entityManagementService.CreateEntity<Vendor>(propertyValue);
                }

                // must have VendorNumber
                vendor.Name = vendor.VendorNumber;
                return vendor;
            }

            if (propertyDefinition.PropertyType == typeof(Brand))
            {
                // A brand is matched first by the value itself, then by URL segment: the value is
                // URL-decoded and passed through the database function UrlFriendlyString, and a
                // brand with that segment is renamed to the value. Only when both fail is a new
                // brand created.
                var brand = this.entityManagementService.GetEntity<Brand>(propertyValue);
                if (brand != null)
                {
                    return brand;
                }

                string friendlyUrl = this.entityManagementService.SqlExecuteScalar<string>(
                    "SELECT [dbo].[UrlFriendlyString] (@url)",
                    new Collection<IDbDataParameter>
                    {
                        new SqlParameter("url", HttpUtility.UrlDecode(propertyValue))
                    });

                brand = this.entityManagementService.GetEntities<Brand>(b => b.UrlSegment == friendlyUrl).FirstOrDefault();
                if (brand != null)
                {
                    brand.Name = propertyValue;
                    brand.AddSystemProperties(isNew: false);
                    return brand;
                }

                // brand content required for brand pages
                var contentManager = this.entityManagementService.CreateEntity<ContentManager>("Brand");

                // A new brand uses the raw value as its URL segment and is linked to the
                // ContentManager created just above.
                brand = this.entityManagementService.CreateEntity<Brand>(propertyValue);
                brand.UrlSegment = propertyValue;
                brand.ContentManagerId = contentManager.Id;
                return brand;
            }

            if (propertyDefinition.PropertyType == typeof(ProductLine))
            {
                // A product line belongs to a brand, so the message's Brand field is resolved
                // again through this method. With no Brand field, a blank brand, or no Brand
                // property on the product, the result is null. Example: Brand "B1" with
                // ProductLine "L1" finds or creates line L1 under B1's id.
                var brandProperty = properties.FirstOrDefault(x => x.IscField == "Brand");
                var brandPropertyDefinition = productEntityDefinition.Properties.FirstOrDefault(o => o.Name.EqualsIgnoreCase("Brand"));

                var brandValue = this.GetPropertyValue(productEntityDefinition, brandPropertyDefinition, brandProperty?.Value, properties) as Brand;
                if (brandValue == null)
                {
                    return null;
                }

                var productLine = entityManagementService.GetEntity<ProductLine>(brandValue.Id, propertyValue);
                if (productLine != null)
                {
                    productLine.AddSystemProperties(isNew: false);
                }
                else
                {
                    productLine = entityManagementService.CreateEntity<ProductLine>(brandValue.Id, propertyValue);
                }

                // must have UrlSegment
                productLine.UrlSegment = productLine.Name;
                return productLine;
            }

            if (propertyDefinition.Name.EqualsIgnoreCase("ReplacementProduct"))
            {
                // The value is taken as a product number; a missing product is created as a stub
                // whose Name, UrlSegment and ShortDescription are that number, and no PIM lookup
                // is recorded for it.
                var product = this.entityManagementService.GetEntity<Product>(propertyValue);
                if (product == null)
                {
                    product = entityManagementService.CreateEntity<Product>(propertyValue);
                    product.Name = propertyValue;
                    product.UrlSegment = propertyValue;
                    product.ShortDescription = propertyValue;
                }

                return product;
            }

            // all other value types are returned as a string and then converted if needed:
            return propertyValue;
        }

        /// <summary>
        /// Each PIM attribute becomes an AttributeType found by its key, and each non-blank value
        /// becomes an AttributeValue under that type. The product is then linked, through
        /// ProductAttributeValue rows, to exactly the values listed. Attribute types and values are
        /// never deleted here; only the product's links to them are.
        /// </summary>
        private void ProcessAttributes(Guid productId, IReadOnlyCollection<ProductAttributeDto> productAttributes, Dictionary<string, Language> languages)
        {
            if (productAttributes.Count == 0)
            {
                // Product has no "attribute" values in the message (CategoryAttributes), so delete any we previously handled on the product (EntityAttribute):
                this.entityManagementService.BatchDelete<ProductAttributeValue>(x => x.ProductId == productId, 100);
                return;
            }

            // Null or blank keys are dropped; when none remain, nothing changes, not even the
            // existing links.
            var productAttributeKeys = GetAttributeKeys(productAttributes.Select(a => a.Name), productAttributes.Select(a => a.DisplayName)).Where(x => (!string.IsNullOrWhiteSpace(x))).ToArray();
            if (productAttributeKeys.Length == 0)
            {
                // Do nothing because all attribute names and display names are either missing (null) or whitespace:
                return;
            }

            var productAttributeDisplayNames = productAttributes.Select(x => x.DisplayName).ToArray();

            // Get product's attribute translations for any we are about to update/delete:
            var translationProperties = this.entityManagementService.GetEntities<TranslationProperty>(x => x.ParentTable == ProductTable && x.ParentId == productId && productAttributeDisplayNames.Contains(x.Name)).ToList();
            List<Guid> deletingTranslationPropertyIds = new List<Guid>();

            // Types are keyed by name ignoring case, so attributes whose keys differ only in case
            // share one type, and the later attribute's label and flags win.
            var attributeTypes = this.entityManagementService.GetEntities<AttributeType>(x => productAttributeKeys.Contains(x.Name)).ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            var attributeTypeIds = attributeTypes.Values.Select(x => x.Id).ToArray();

            // All values of the matched types are loaded, not only this product's, because one
            // value row is shared by every product that uses it.
            var attributeValues = this.entityManagementService.GetEntities<AttributeValue>(x => attributeTypeIds.Contains(x.AttributeTypeId)).ToList();
            List<Guid> remainingAttributeValueIds = new List<Guid>();

            foreach (var productAttribute in productAttributes)
            {
                var attributeKey = GetAttributeKey(productAttribute.Name, productAttribute.DisplayName);
                if (string.IsNullOrWhiteSpace(attributeKey))
                {
                    // Do nothing because attribute name and display names are whitespace:
                    continue;
                }

                if (!attributeTypes.TryGetValue(attributeKey, out var attributeType))
                {
                    attributeType = this.entityManagementService.CreateEntity<AttributeType>(attributeKey);
                    attributeTypes.Add(attributeKey, attributeType);
                }
                else
                {
                    // An existing type goes through AddSystemProperties; a new type is added to
                    // the dictionary, so later attributes with the same key reuse it.
                    attributeType.AddSystemProperties(isNew: false);
                }

                // Label and flags are overwritten on every message, and because the type is
                // shared, the latest product message sets them for every product using the type.
                attributeType.Label = productAttribute.DisplayName.TruncateToMaxLength<AttributeType>(x => x.Label);
                attributeType.IsFilter = productAttribute.IsFilter;
                attributeType.IsComparable = productAttribute.IsComparable;
                attributeType.IsSearchable = productAttribute.IsSearchable;
                attributeType.IncludeOnProduct = productAttribute.IncludeOnProduct;

                foreach (var attributeValue in productAttribute.Values)
                {
                    if (string.IsNullOrWhiteSpace(attributeValue))
                    {
                        continue;
                    }

                    // Values match ignoring case, and an existing match takes the incoming
                    // spelling, so receiving "red" and then "Red" leaves one value spelled "Red".
                    var commerceAttributeValue = attributeValues.FirstOrDefault(x => x.AttributeTypeId == attributeType.Id && x.Value.EqualsIgnoreCase(attributeValue));
                    if (commerceAttributeValue == null)
                    {
                        commerceAttributeValue = this.entityManagementService.CreateEntity<AttributeValue>(attributeType.Id, attributeValue);
                        attributeValues.Add(commerceAttributeValue);
                    }
                    else
                    {
                        commerceAttributeValue.Value = attributeValue;
                        commerceAttributeValue.AddSystemProperties(isNew: false);
                    }
                    // Duplicate ids here do no harm, because the set difference below yields each
                    // id only once.
                    remainingAttributeValueIds.Add(commerceAttributeValue.Id);
                }

                // Translations are keyed by the attribute display name in the same product-scoped
                // rows that ProcessProperties uses; an attribute whose display name is
                // ProductContent gets no translations.
                if (productAttribute.DisplayName != ProductContentPropertyName)
                {
                    foreach (var translation in productAttribute.TranslatedValues)
                    {
                        if (!languages.TryGetValue(translation.LanguageCode, out var language))
                        {
                            continue;
                        }

                        var translatedValue = translation.Value.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                        var translationProperty = translationProperties.FirstOrDefault(x => x.LanguageId == language.Id && x.Name == productAttribute.DisplayName);
                        if (translationProperty == null)
                        {
                            if (!string.IsNullOrWhiteSpace(translatedValue))
                            {
                                translationProperty = this.entityManagementService.CreateEntity<TranslationProperty>(language.Id, ProductTable, productId, productAttribute.DisplayName);
                                translationProperty.TranslatedValue = translatedValue;
                                translationProperties.Add(translationProperty);
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(translatedValue))
                        {
                            deletingTranslationPropertyIds.Add(translationProperty.Id);
                        }
                        else if (translationProperty.TranslatedValue != translatedValue)
                        {
                            translationProperty.TranslatedValue = translatedValue;
                            translationProperty.AddSystemProperties(isNew: false);
                        }
                    }
                }
            }

            // Links are created for listed values that are not yet linked. Example: remaining {V1,
            // V2, V2} and existing {V2, V3} gives one new link for V1, and the delete below
            // removes the link to V3.
            var productAttributeValues = this.entityManagementService.GetEntities<ProductAttributeValue>(x => x.ProductId == productId).ToList();
            var productAttributeValueIds = productAttributeValues.Select(x => x.AttributeValueId).ToHashSet();
            foreach (var attributeValueId in remainingAttributeValueIds.Except(productAttributeValueIds))
            {
                var productAttributeValue = this.entityManagementService.CreateEntity<ProductAttributeValue>(productId, attributeValueId);
                productAttributeValues.Add(productAttributeValue);
            }

            // Removes any link whose value was not listed in this message, including every value
            // of an attribute that is no longer sent.
            this.entityManagementService.BatchDelete<ProductAttributeValue>(
                x => x.ProductId == productId && !remainingAttributeValueIds.Contains(x.AttributeValueId),
                100);

            this.entityManagementService.BatchDelete<TranslationProperty>(
                x => deletingTranslationPropertyIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Syncs the product-level specifications, meaning those with no CategoryId, matched to PIM
        /// specifications by display name ignoring case. A blank value deactivates an existing
        /// specification, and any specification not listed is deleted. The value is stored as
        /// content, and translations cover both the name and the content.
        /// </summary>
        private void ProcessSpecifications(Guid productId, IReadOnlyCollection<ProductSpecificationDto> pimProductSpecifications, Dictionary<string, Language> languages)
        {
            if (pimProductSpecifications.Count == 0)
            {
                // An empty list deletes every product-level specification; category-level ones,
                // which have a CategoryId, stay.
                this.entityManagementService.BatchDelete<Specification>(
                    x => x.ProductId == productId && !x.CategoryId.HasValue,
                    100);
                return;
            }

            var productSpecificationDisplayNames = pimProductSpecifications.Select(a => a.DisplayName).ToArray();
            // Only specifications whose names appear in the message are loaded, so translations of
            // the others are not read; those others are deleted at the end.
            var productSpecifications = this.entityManagementService.GetEntities<Specification>(x => x.ProductId == productId && !x.CategoryId.HasValue && productSpecificationDisplayNames.Contains(x.Name)).ToList();
            var productSpecificationIds = productSpecifications.Select(x => x.Id).ToList();
            var translationProperties = this.entityManagementService.GetEntities<TranslationProperty>(x => x.ParentTable == SpecificationTable && productSpecificationIds.Contains(x.ParentId) && x.Name == Name).ToList();
            List<Guid> deletingTranslationPropertyIds = new List<Guid>();
            var remainingProductSpecificationIds = new HashSet<Guid>();

            foreach (var productSpecification in pimProductSpecifications)
            {
                var specification = productSpecifications.FirstOrDefault(x => x.Name.EqualsIgnoreCase(productSpecification.DisplayName));
                var isNew = specification == null;
                if (isNew)
                {
                    // commerce specification record always exists for each product
                    specification = this.entityManagementService.CreateEntity<Specification>(productId, null, productSpecification.DisplayName);
                    productSpecifications.Add(specification);
                }
                else
                {
                    specification.AddSystemProperties(isNew: false);
                }

                // A blank value keeps the specification and, if it already existed, makes it
                // inactive; sort order, description and content are then left unchanged.
                if (string.IsNullOrWhiteSpace(productSpecification.Value))
                {
                    if (!isNew)
                    {
                        specification.IsActive = false;
                    }
                }
                else
                {
                    // Content is written only when a ContentManagerId is present.
                    specification.SortOrder = productSpecification.SortOrder;
                    specification.Description = productSpecification.Description.TruncateToMaxLength<Specification>(x => x.Description);
                    specification.IsActive = true;

                    if (specification.ContentManagerId != null)
                    {
                        this.contentService.CreateContent(specification.ContentManagerId.Value, productSpecification.Value);
                    }
                }

                // The id is added whatever the value, so blank-valued specifications survive the
                // delete below.
                remainingProductSpecificationIds.Add(specification.Id);

                foreach (var translation in productSpecification.TranslatedValues)
                {
                    if (!languages.TryGetValue(translation.LanguageCode, out var language))
                    {
                        continue;
                    }

                    // Each translation carries two texts: TranslatedName becomes the translated
                    // specification name (TranslationProperty Name "name"), and TranslatedContent becomes
                    // content in that language.
                    var translatedValue = translation.TranslatedName.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                    // Matched by language and specification id; the preloaded rows are already
                    // limited to the Name "name".
                    var translationProperty = translationProperties.FirstOrDefault(x => x.LanguageId == language.Id && x.ParentId == specification.Id);
                    if (translationProperty != null)
                    {
                        if (string.IsNullOrWhiteSpace(translatedValue))
                        {
                            deletingTranslationPropertyIds.Add(translationProperty.Id);
                        }
                        else if (translationProperty.TranslatedValue != translatedValue)
                        {
                            translationProperty.TranslatedValue = translatedValue;
                            translationProperty.AddSystemProperties(isNew: false);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(translatedValue))
                    {
                        translationProperty = this.entityManagementService.CreateEntity<TranslationProperty>(language.Id, SpecificationTable, specification.Id, Name);
                        translationProperty.TranslatedValue = translatedValue;
                        translationProperties.Add(translationProperty);
                    }

                    // Content for a known language is written whenever the specification has
                    // content, even if the translated text is blank.
                    if (specification.ContentManagerId != null)
                    {
                        this.contentService.CreateContent(specification.ContentManagerId.Value, translation.TranslatedContent, language.Id);
                    }
                }
            }

            // Removes product-level specifications not named in this message; category-level ones
            // are never touched.
            this.entityManagementService.BatchDelete<Specification>(
                x => x.ProductId == productId && !x.CategoryId.HasValue && !remainingProductSpecificationIds.Contains(x.Id),
                100);

            this.entityManagementService.BatchDelete<TranslationProperty>(
                x => deletingTranslationPropertyIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Links the product to each related product under a relationship type held as a
        /// SystemListValue of the ProductRelationship list. The list, the relationship values and
        /// stub related products are created as needed, and links absent from the message are
        /// removed.
        /// </summary>
        private void ProcessRelatedProducts(Guid productId, IReadOnlyCollection<ProductRelatedProductDto> relatedProducts, Dictionary<Guid, (string ProductNumber, string NewProductNumber)> pimProductLookups)
        {
            if (relatedProducts.Count == 0)
            {
                // With no related products, all of this product's links are removed; the related
                // products and relationship values themselves stay.
                this.entityManagementService.BatchDelete<ProductRelatedProduct>(
                   x => x.ProductId == productId,
                   100);
                return;
            }

            // The list is found or created by name, so the first message with related products
            // creates it.
            var systemList = this.entityManagementService.GetEntity<SystemList>("ProductRelationship") ?? this.entityManagementService.CreateEntity<SystemList>("ProductRelationship");
            var relationshipNames = relatedProducts.Select(x => x.RelationshipName).ToArray();
            // Relationship values are keyed by exact name in memory; a name new in this message is
            // added to the dictionary, so repeats of it reuse the same value.
            var systemListValues = this.entityManagementService.GetEntities<SystemListValue>(x => x.SystemListId == systemList.Id && relationshipNames.Contains(x.Name)).ToDictionary(x => x.Name);
            var productRelatedProducts = this.entityManagementService.GetEntities<ProductRelatedProduct>(x => x.ProductId == productId).ToList();
            var remainingRelatedProductIds = new HashSet<Guid>();

            foreach (var pimProductRelatedProduct in relatedProducts)
            {
                // Goes through GetOrCreateProduct, so a related product unknown to the catalog is
                // created as a stub and its PIM id is added to the lookups saved later; the
                // preloaded lookups already include these ids.
                var existingProduct = this.GetOrCreateProduct(pimProductLookups, pimProductRelatedProduct.RelatedProductId, pimProductRelatedProduct.RelatedProductNumber);

                if (!systemListValues.TryGetValue(pimProductRelatedProduct.RelationshipName, out var existingSystemListValue))
                {
                    existingSystemListValue = this.entityManagementService.CreateEntity<SystemListValue>(systemList.Id, pimProductRelatedProduct.RelationshipName);
                    systemListValues.Add(pimProductRelatedProduct.RelationshipName, existingSystemListValue);
                }

                // A link is identified by related product and relationship type, so one product
                // can be linked under several relationships, and a repeat in the message maps to
                // the same link.
                var existingProductRelatedProduct = productRelatedProducts.FirstOrDefault(x => x.RelatedProductId == existingProduct.Id && x.SystemListValueId == existingSystemListValue.Id);
                if (existingProductRelatedProduct == null)
                {
                    var relatedProduct = this.entityManagementService.CreateEntity<ProductRelatedProduct>(productId, existingProduct.Id, existingSystemListValue.Id);
                    productRelatedProducts.Add(relatedProduct);
                    remainingRelatedProductIds.Add(relatedProduct.Id);
                }
                else
                {
                    remainingRelatedProductIds.Add(existingProductRelatedProduct.Id);
                }
            }

            this.entityManagementService.BatchDelete<ProductRelatedProduct>(
                x => x.ProductId == productId && !remainingRelatedProductIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Matches images by position: each PIM image reuses the existing image with the same
        /// SortOrder and overwrites its type, name, paths and alt text. Alt text translations are
        /// kept per image and language. Images at positions not in the message are deleted.
        /// </summary>
        private void ProcessImages(Guid productId, IReadOnlyCollection<ProductImageDto> pimProductImages, Dictionary<string, Language> languages)
        {
            // Existing images are loaded before the empty check because their ids are needed to
            // remove their alt text translations.
            var productImages = this.entityManagementService.GetEntities<ProductImage>(x => x.ProductId == productId).ToList();
            var productImageIds = productImages.Select(x => x.Id).ToArray();

            if (pimProductImages.Count == 0)
            {
                // With no images in the message, every image of the product is removed, together
                // with the alt text translations of the images loaded above.
                this.entityManagementService.BatchDelete<ProductImage>(
                    x => x.ProductId == productId,
                    100);

                this.entityManagementService.BatchDelete<TranslationProperty>(
                    x => x.ParentTable == ProductImageTable && productImageIds.Contains(x.ParentId) && x.Name == AltText,
                    100);
                return;
            }

            // Get Product Image's existing Alt text translation properties for any we are about to update/delete:
            var translationProperties = this.entityManagementService.GetEntities<TranslationProperty>(x => x.ParentTable == ProductImageTable && productImageIds.Contains(x.ParentId) && x.Name == AltText).ToList();
            List<Guid> deletingTranslationPropertyIds = new List<Guid>();
            var remainingProductImageIds = new HashSet<Guid>();

            foreach (var productImage in pimProductImages)
            {
                // Matching on SortOrder alone means a new picture at the same position reuses the
                // row; two PIM images with the same sort order both update one row, and the second
                // image's data wins.
                var existingProductImage = productImages.FirstOrDefault(x => x.SortOrder == productImage.SortOrder);
                if (existingProductImage != null)
                {
                    existingProductImage.AddSystemProperties(isNew: false);
                }
                else
                {
                    existingProductImage = this.entityManagementService.CreateEntity<ProductImage>(productId, productImage.SortOrder);
                    productImages.Add(existingProductImage);
                }

                // Only the asset type "image", in any case, is Static; every other type is stored
                // as 360.
                existingProductImage.ImageType = productImage.AssetType.EqualsIgnoreCase("image") ? ImageTypeStatic : ImageType360;
                existingProductImage.Name = productImage.Name.TruncateToMaxLength<ProductImage>(x => x.Name);
                existingProductImage.SmallImagePath = productImage.UrlSmall.TruncateToMaxLength<ProductImage>(x => x.SmallImagePath);
                // A 360 asset stores its original URL in the medium path, while a static asset
                // uses its medium URL.
                existingProductImage.MediumImagePath = (existingProductImage.ImageType == ImageType360 ? productImage.UrlOriginal : productImage.UrlMedium).TruncateToMaxLength<ProductImage>(x => x.MediumImagePath);
                existingProductImage.LargeImagePath = productImage.UrlLarge.TruncateToMaxLength<ProductImage>(x => x.LargeImagePath);
                existingProductImage.AltText = productImage.AltText.TruncateToMaxLength<ProductImage>(x => x.AltText);
                remainingProductImageIds.Add(existingProductImage.Id);

                foreach (var translation in productImage.TranslatedAltTexts)
                {
                    if (!languages.TryGetValue(translation.LanguageCode, out var language))
                    {
                        continue;
                    }

                    var translatedValue = translation.Value.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                    // Translations match by language and image id; a newly created image has none
                    // preloaded, so all of its translations are created.
                    var translationProperty = translationProperties.FirstOrDefault(x => x.LanguageId == language.Id && x.ParentId == existingProductImage.Id);
                    if (translationProperty == null)
                    {
                        if (!string.IsNullOrWhiteSpace(translatedValue))
                        {
                            translationProperty = this.entityManagementService.CreateEntity<TranslationProperty>(language.Id, ProductImageTable, existingProductImage.Id, AltText);
                            translationProperty.TranslatedValue = translatedValue;
                            translationProperties.Add(translationProperty);
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(translatedValue))
                    {
                        deletingTranslationPropertyIds.Add(translationProperty.Id);
                    }
                    else if (translationProperty.TranslatedValue != translatedValue)
                    {
                        translationProperty.TranslatedValue = translatedValue;
                        translationProperty.AddSystemProperties(isNew: false);
                    }
                }
            }

            // Removes images whose positions were not matched by any image in this message.
            this.entityManagementService.BatchDelete<ProductImage>(
                x => x.ProductId == productId && !remainingProductImageIds.Contains(x.Id),
                100);

            this.entityManagementService.BatchDelete<TranslationProperty>(
                x => deletingTranslationPropertyIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Documents are identified by name, which is the PIM Name or, when that is blank, the
        /// DisplayName, and are stored with ParentTable "ProductTable"; documents not named in the
        /// message are deleted.
        /// </summary>
        private void ProcessDocuments(Guid productId, IReadOnlyCollection<ProductDocumentDto> pimProductDocuments, Dictionary<string, Language> languages)
        {
            if (pimProductDocuments.Count == 0)
            {
                // With no documents in the message, every document of the product is removed.
                this.entityManagementService.BatchDelete<Document>(
                    x => x.ParentTable == "ProductTable" && x.ParentId == productId,
                    100);
                return;
            }

            var commerceProductDocuments = this.entityManagementService.GetEntities<Document>(x => x.ParentTable == "ProductTable" && x.ParentId == productId).ToList();
            var remainingProductDocumentIds = new HashSet<Guid>();

            foreach (var productMedia in pimProductDocuments)
            {
                var documentName = !string.IsNullOrWhiteSpace(productMedia.Name) ? productMedia.Name : productMedia.DisplayName;
                if (string.IsNullOrWhiteSpace(documentName))
                {
                    // Do not process, because can't massage documentName onto the Commerce entity
                    continue;
                }

                // Names match exactly, so a change only in letter case creates a new document, and
                // the old one is deleted at the end.
                var commerceProductDocument = commerceProductDocuments.FirstOrDefault(x => x.Name == documentName);
                if (commerceProductDocument == null)
                {
                    commerceProductDocument = this.entityManagementService.CreateEntity<Document>(productId, documentName);
                    commerceProductDocuments.Add(commerceProductDocument);
                }
                else
                {
                    commerceProductDocument.AddSystemProperties(isNew: false);
                }

                commerceProductDocument.Description = productMedia.Description.TruncateToMaxLength<Document>(x => x.Description);
                commerceProductDocument.FilePath = productMedia.ExternalFileUrl.TruncateToMaxLength<Document>(x => x.FilePath);
                commerceProductDocument.DocumentType = productMedia.Type.TruncateToMaxLength<Document>(x => x.DocumentType);
                commerceProductDocument.ParentTable = "ProductTable";
                // LanguageId is the id for the document's language code, or null when that code is
                // not among the loaded languages.
                commerceProductDocument.LanguageId = productMedia.Language != null && languages.TryGetValue(productMedia.Language, out var language) ? language.Id : null;
                remainingProductDocumentIds.Add(commerceProductDocument.Id);
            }

            this.entityManagementService.BatchDelete<Document>(
                x => x.ParentTable == "ProductTable" && x.ParentId == productId && !remainingProductDocumentIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Links the product to the commerce categories whose PimCategoryId is in the message,
        /// marks those mapped from the primary PIM category as primary, and deletes links to any
        /// other category. Example: message {P1, P2} with primary P1, categories C1 (P1) and C2
        /// (P2), existing links to C2 and C3: a primary link to C1 is created, C2 is made
        /// non-primary if needed, and C3's link is deleted.
        /// </summary>
        private void ProcessCategories(Guid productId, IReadOnlyCollection<Guid> pimCategoryIds, Guid? primaryPimCategoryId)
        {
            if (pimCategoryIds.Count == 0)
            {
                // PIM product is assigned to no categories, so delete any categoryProducts for this product:
                this.entityManagementService.BatchDelete<CategoryProduct>(
                    x => x.ProductId == productId,
                    100);
                return;
            }

            // Several commerce categories may carry the same PIM category id, and all of them are
            // linked; PIM ids with no matching category are ignored.
            var categories = this.entityManagementService.GetEntities<Category>(x => x.PimCategoryId.HasValue && pimCategoryIds.Contains(x.PimCategoryId.Value)).Select(x => new { x.Id, x.PimCategoryId }).ToArray();

            // These are category ids, used both as the links to keep and as the categories to
            // link.
            var remainingCategoryProductIds = categories.Select(x => x.Id).ToArray();
            var categoryProducts = this.entityManagementService.GetEntities<CategoryProduct>(x => x.ProductId == productId).ToArray();
            var existingCategoryIds = categoryProducts.Select(x => x.CategoryId).ToArray();

            // The set is empty when no primary id is given, so new links are then never primary.
            var primaryCategoryIds = primaryPimCategoryId.HasValue ?
                categories.Where(x => x.PimCategoryId == primaryPimCategoryId).Select(x => x.Id).ToHashSet() :
                new HashSet<Guid>();

            if (primaryPimCategoryId.HasValue && primaryCategoryIds.Count == 0)
            {
                LogHelper.For(this).Warn($"[PIM-Connector] Unable to find any Categories within Commerce for primary PIMCategoryId: {primaryPimCategoryId}");
            }

            // Only categories that are not yet linked get a new link, and its primary flag comes
            // from the set above.
            remainingCategoryProductIds.Except(existingCategoryIds)
                .Each(remainingCategoryId =>
                {
                    var categoryProduct = this.entityManagementService.CreateEntity<CategoryProduct>(remainingCategoryId, productId);
                    categoryProduct.IsPrimaryCategory = primaryCategoryIds.Contains(remainingCategoryId);
                });

            // Existing links have their primary flag revised only when the message names a primary
            // category; when it does not, their flags stay as they were.
            if (primaryPimCategoryId.HasValue)
            {
                foreach (var categoryProduct in categoryProducts.Where(x => remainingCategoryProductIds.Contains(x.CategoryId)))
                {
                    var isPrimaryCategory = primaryCategoryIds.Contains(categoryProduct.CategoryId);
                    if (categoryProduct.IsPrimaryCategory != isPrimaryCategory)
                    {
                        categoryProduct.IsPrimaryCategory = isPrimaryCategory;
                        categoryProduct.AddSystemProperties(isNew: false);
                    }
                }
            }

            // Removes links to categories not matched from this message, which means all of the
            // product's links when none of the PIM ids matched.
            this.entityManagementService.BatchDelete<CategoryProduct>(
                x => x.ProductId == productId && !remainingCategoryProductIds.Contains(x.CategoryId),
                100);
        }

        /// <summary>
        /// Sets up variant data in one of two modes. With variant types, the StyleClass is an
        /// existing one found by VariantTypeId: a parent is assigned it, and a child is linked only
        /// to trait values that already exist in it. Without variant types, a parent gets a
        /// StyleClass named after its own number, and a child links to values under its parent's
        /// class, both created as needed.
        /// </summary>
        private void ProcessVariantTypes(Product product, bool isSupportVariantTypes, Guid? variantTypeId, IReadOnlyCollection<VariantPropertyDto> variantProperties, IReadOnlyCollection<ProductVariantPropertyDto> productVariantProperties)
        {
            // A product counts as a parent here exactly when it has no style parent, which
            // ProcessMessageAsync decides before this step runs.
            var isParentProduct = !product.StyleParentId.HasValue;
            if (isSupportVariantTypes)
            {
                if (!variantTypeId.HasValue)
                {
                    // Do nothing because PIM product does not have a variant type assigned to it
                    return;
                }

                // The variant type id is used directly as the StyleClass key; an unknown id logs a
                // warning and leaves the product's variant data as it was.
                var existingStyleClass = this.entityManagementService.GetEntity<StyleClass>(variantTypeId.Value);
                if (existingStyleClass == null)
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Unable to find any StyleClass within Commerce for VariantTypeId: {variantTypeId.Value}.");
                    return;
                }

                if (isParentProduct || productVariantProperties.Count == 0)
                {
                    // Parent products always get assigned a StyleClass, but no variant properties
                    // The last condition means that a StyleClass was previously assigned to a child product, but that the child no longer has variant properties, so we delete the old ones:
                    if (isParentProduct)
                    {
                        product.StyleClassId = existingStyleClass.Id;
                    }

                    this.entityManagementService.BatchDelete<StyleTraitValueProduct>(
                        x => x.ProductId == product.Id,
                        100);
                    return;
                }
                // Child has variant types, so wipe out the StyleClass and rebuild variant group properties:
                product.StyleClassId = null;

                // prepare child product and variant data
                var existingStyleTraitValueProducts = this.entityManagementService.GetEntities<StyleTraitValueProduct>(x => x.ProductId == product.Id).ToList();
                // Blank names and values are dropped before querying, so only traits of the
                // variant type's class with those names, and values of those traits with those
                // values, are loaded.
                var propertyDisplayNames = productVariantProperties.Select(x => x.DisplayName).Where(x => (!string.IsNullOrWhiteSpace(x))).ToArray();
                var existingStyleTraits = this.entityManagementService.GetEntities<StyleTrait>(x => x.StyleClassId == existingStyleClass.Id && propertyDisplayNames.Contains(x.Name)).ToList();
                var existingStyleTraitIds = existingStyleTraits.Select(x => x.Id).ToList();
                var propertyValues = productVariantProperties.Select(x => x.ProductVariantPropertyValue).Where(x => (!string.IsNullOrWhiteSpace(x))).ToArray();
                var existingStyleTraitValues = this.entityManagementService.GetEntities<StyleTraitValue>(x => existingStyleTraitIds.Contains(x.StyleTraitId) && propertyValues.Contains(x.Value)).ToList();

                // Collects the links to keep; links not collected, including links to values that
                // are missing from the class, are deleted below.
                var remainingStyleTraitValueProductIds = new HashSet<Guid>();
                foreach (var productVariantProperty in productVariantProperties)
                {
                    if (string.IsNullOrWhiteSpace(productVariantProperty.DisplayName) || string.IsNullOrWhiteSpace(productVariantProperty.ProductVariantPropertyValue))
                    {
                        // Do nothing because PIM variant property or its value is null/whitespace
                        continue;
                    }

                    // Ensure StyleTrait (PIM variant property) exists:
                    var existingStyleTrait = existingStyleTraits.FirstOrDefault(x => x.Name == productVariantProperty.DisplayName);
                    if (existingStyleTrait == null)
                    {
                        // Do nothing because we don't want to create orphan StyleTraits without assigning them to a StyleClass:
                        LogHelper.For(this).Warn("[PIM-Connector] Unable to find any StyleTrait within Commerce for VariantTypeProperty: " + productVariantProperty.DisplayName);
                        continue;
                    }

                    // Ensure StyleTraitValue (PIM variant property value) exists:
                    var existingStyleTraitValue = existingStyleTraitValues.FirstOrDefault(x => x.StyleTraitId == existingStyleTrait.Id && x.Value == productVariantProperty.ProductVariantPropertyValue);
                    if (existingStyleTraitValue == null)
                    {
                        // Do nothing because we don't want to create orphan StyleTraitValues without assigning them to a StyleTraitValue
                        LogHelper.For(this).Warn("[PIM-Connector] Unable to find any StyleTraitValue within Commerce for VariantTypePropertyValue: " + productVariantProperty.ProductVariantPropertyValue);
                        continue;
                    }

                    // Ensure StyleTraitValueProduct exists for the child Product
                    var existingStyleTraitValueProduct = existingStyleTraitValueProducts.FirstOrDefault(x => x.ProductId == product.Id && x.StyleTraitValueId == existingStyleTraitValue.Id);
                    if (existingStyleTraitValueProduct == null)
                    {
                        var styleTraitValueProduct = this.entityManagementService.CreateEntity<StyleTraitValueProduct>(existingStyleTraitValue.Id, product.Id);
                        existingStyleTraitValueProducts.Add(styleTraitValueProduct);
                        remainingStyleTraitValueProductIds.Add(styleTraitValueProduct.Id);
                    }
                    else
                    {
                        remainingStyleTraitValueProductIds.Add(existingStyleTraitValueProduct.Id);
                    }
                }

                // Clean (delete) up leftover/orphaned StyleTraitValues for child Product:
                this.entityManagementService.BatchDelete<StyleTraitValueProduct>(
                    x => x.ProductId == product.Id && !remainingStyleTraitValueProductIds.Contains(x.Id),
                    100);

                return;
            }

            // Without variant type support, parents and children take different paths: parents
            // define traits and values, and children only link to them.
            if (isParentProduct)
            {
                this.ProcessVariantPropertiesForParentProduct(product, variantProperties);
            }
            else
            {
                this.ProcessVariantPropertiesForChildProduct(product, productVariantProperties);
            }
        }

        /// <summary>
        /// When a Parent Product does NOT support 'Variant Types', we create a virtual 'StyleClass' (same name as product) for it (if missing), and add any variant properties (and values) listed in the message as 'StyleTraits' (and 'StyleTraitValues')
        /// </summary>
        private void ProcessVariantPropertiesForParentProduct(Product product, IReadOnlyCollection<VariantPropertyDto> variantProperties)
        {
            if (variantProperties.Count == 0)
            {
                // Do nothing because variantProperties are only included in the message for parent product
                return;
            }

            // Ensure a StyleClass exists for the Product (this code assumes the PIM provides VariantProperties data for the parent product, because VariantProperties are only meant for the parent product):
            var styleClass = this.entityManagementService.GetEntity<StyleClass>(product.ErpNumber);
            if (styleClass != null)
            {
                styleClass.AddSystemProperties(isNew: false);
            }
            else
            {
                styleClass = this.entityManagementService.CreateEntity<StyleClass>(product.ErpNumber);
            }

            // The class is made active again on every message and takes the product's short
            // description.
            styleClass.IsActive = true;
            styleClass.Description = product.ShortDescription.TruncateToMaxLength<StyleClass>(x => x.Description);
            // Assigning StyleClassId here also replaces any class set earlier from a variant type.
            product.StyleClassId = styleClass.Id;

            // Ensure all StyleTraits/StyleTraitValues for the variant properties exist:
            var existingStyleTraits = this.entityManagementService.GetEntities<StyleTrait>(x => x.StyleClassId == styleClass.Id).ToList();
            var existingStyleTraitIds = existingStyleTraits.Select(x => x.Id).ToList();
            var existingStyleTraitValues = this.entityManagementService.GetEntities<StyleTraitValue>(x => existingStyleTraitIds.Contains(x.StyleTraitId)).ToList();

            var remainingStyleTraitIds = new HashSet<Guid>();
            var remainingStyleTraitValueIds = new HashSet<Guid>();
            foreach (var variantProperty in variantProperties)
            {
                if (string.IsNullOrWhiteSpace(variantProperty.DisplayName))
                {
                    // Do not process, because can't massage DisplayName onto the Commerce entity
                    continue;
                }

                // Ensure a style trait exists for one of the variant properties included in this parent product:
                var existingStyleTrait = existingStyleTraits.FirstOrDefault(x => x.Name == variantProperty.DisplayName);
                if (existingStyleTrait == null)
                {
                    existingStyleTrait = this.entityManagementService.CreateEntity<StyleTrait>(styleClass.Id, variantProperty.DisplayName);
                    existingStyleTraits.Add(existingStyleTrait);
                }
                else
                {
                    existingStyleTrait.AddSystemProperties(isNew: false);
                }

                // Name is the variant Property description from PIM:
                existingStyleTrait.Description = variantProperty.Name.TruncateToMaxLength<StyleTrait>(x => x.Description);

                // Variant property sort order must be like 10/20/30, etc:
                existingStyleTrait.SortOrder = variantProperty.SortOrder;
                remainingStyleTraitIds.Add(existingStyleTrait.Id);

                foreach (var variantPropertyValue in variantProperty.VariantPropertyValues)
                {
                    if (string.IsNullOrWhiteSpace(variantPropertyValue.Value))
                    {
                        // Do not process, because can't massage variantValue.Value onto the Commerce entity
                        continue;
                    }

                    // Ensure a style trait value exists for every valid variant property value:
                    var existingStyleTraitValue = existingStyleTraitValues
                        .FirstOrDefault(x => x.StyleTraitId == existingStyleTrait.Id && x.Value == variantPropertyValue.Value);
                    if (existingStyleTraitValue == null)
                    {
                        existingStyleTraitValue = this.entityManagementService.CreateEntity<StyleTraitValue>(existingStyleTrait.Id, variantPropertyValue.Value);
                        existingStyleTraitValues.Add(existingStyleTraitValue);
                    }
                    else
                    {
                        existingStyleTraitValue.AddSystemProperties(isNew: false);
                    }

                    // IsDefault and SortOrder are copied from the PIM value on every message, so
                    // an existing value's default flag can be cleared.
                    existingStyleTraitValue.IsDefault = variantPropertyValue.IsDefault;
                    existingStyleTraitValue.SortOrder = variantPropertyValue.SortOrder;
                    remainingStyleTraitValueIds.Add(existingStyleTraitValue.Id);
                }
            }

            // Clean (delete) up leftover/orphaned StyleClass/styleTrait/StyleTraitValue data:
            this.entityManagementService.BatchDelete<StyleTrait>(
                x => x.StyleClassId == styleClass.Id && !remainingStyleTraitIds.Contains(x.Id),
                100);

            // Values are deleted only under traits that existed before this message. That covers
            // every value of a trait just deleted above, while a new trait has only the values
            // just created. Example: trait Size held S, M and L and the message lists S and M, so
            // L is deleted.
            this.entityManagementService.BatchDelete<StyleTraitValue>(
                x => existingStyleTraitIds.Contains(x.StyleTraitId) && !remainingStyleTraitValueIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// When a Child Product does NOT support 'Variant Types', we previously created a virtual 'StyleClass' (same name as parent product) for its parent style (if it didn't exist), and added variant properties (and values) listed in the message as 'StyleTraits' (and 'StyleTraitValues')
        /// Now we're just adding or deleting 'StyleTraitValueProduct' joins for the child
        /// </summary>
        private void ProcessVariantPropertiesForChildProduct(Product product, IReadOnlyCollection<ProductVariantPropertyDto> productVariantProperties)
        {
            if (productVariantProperties.Count == 0)
            {
                // Child messages do NOT contain variant properties, so there are no variant types,so wipe out any existing Variant joins:
                this.entityManagementService.BatchDelete<StyleTraitValueProduct>(
                    x => x.ProductId == product.Id,
                    100);
                return;
            }

            // Prepare child product and variant data:
            var existingStyleTraitValueProducts = this.entityManagementService.GetEntities<StyleTraitValueProduct>(x => x.ProductId == product.Id).ToList();
            // The class is found by the parent's ErpNumber, which is the name
            // ProcessVariantPropertiesForParentProduct gives it, and is created if missing.
            // StyleParent is always set here because ProcessMessageAsync assigns it together with
            // StyleParentId.
            var styleClass = this.entityManagementService.GetEntity<StyleClass>(product.StyleParent.ErpNumber) ?? this.entityManagementService.CreateEntity<StyleClass>(product.StyleParent.ErpNumber);

            // Unlike the variant type path, missing traits and values are created here, so a child
            // whose parent class lacks them still gets its links.
            var propertyDisplayNames = productVariantProperties.Select(x => x.DisplayName).Where(x => (!string.IsNullOrWhiteSpace(x))).ToArray();
            var existingStyleTraits = this.entityManagementService.GetEntities<StyleTrait>(x => x.StyleClassId == styleClass.Id && propertyDisplayNames.Contains(x.Name)).ToList();
            var existingStyleTraitIds = existingStyleTraits.Select(x => x.Id).ToList();
            var propertyValues = productVariantProperties.Select(x => x.ProductVariantPropertyValue).Where(x => (!string.IsNullOrWhiteSpace(x))).ToArray();
            var existingStyleTraitValues = this.entityManagementService.GetEntities<StyleTraitValue>(x => existingStyleTraitIds.Contains(x.StyleTraitId) && propertyValues.Contains(x.Value)).ToList();

            var remainingStyleTraitValueProductIds = new HashSet<Guid>();
            foreach (var productVariantProperty in productVariantProperties)
            {
                if (string.IsNullOrWhiteSpace(productVariantProperty.DisplayName) || string.IsNullOrWhiteSpace(productVariantProperty.ProductVariantPropertyValue))
                {
                    // Do nothing because PIM variant property or its value is null/whitespace
                    continue;
                }

                // Ensure Style trait (PIM variant property) exists
                var existingStyleTrait = existingStyleTraits.FirstOrDefault(x => x.Name == productVariantProperty.DisplayName);
                if (existingStyleTrait == null)
                {
                    // Create (without variant property value, which we do, next) a new StyleTrait that is missing (if variant property is on the message, that means it must previously not exist in Commerce):
                    existingStyleTrait = this.entityManagementService.CreateEntity<StyleTrait>(styleClass.Id, productVariantProperty.DisplayName);
                    existingStyleTraits.Add(existingStyleTrait);
                }

                // Ensure StyleTraitValue (PIM variant property value) exists:
                var existingStyleTraitValue = existingStyleTraitValues.FirstOrDefault(x => x.StyleTraitId == existingStyleTrait.Id && x.Value == productVariantProperty.ProductVariantPropertyValue);
                if (existingStyleTraitValue == null)
                {
                    // Create a new StyleTraitValue that is missing (if variant property value is on the message, that means it must previously not exist in Commerce):
                    existingStyleTraitValue = this.entityManagementService.CreateEntity<StyleTraitValue>(existingStyleTrait.Id, productVariantProperty.ProductVariantPropertyValue);
                    existingStyleTraitValues.Add(existingStyleTraitValue);
                }

                // Ensure StyleTraitValueProduct exists for the child Product:
                var existingStyleTraitValueProduct = existingStyleTraitValueProducts.FirstOrDefault(x => x.ProductId == product.Id && x.StyleTraitValueId == existingStyleTraitValue.Id);
                if (existingStyleTraitValueProduct == null)
                {
                    // create a new StyleTraitValueProduct that is missing (if child product is on the message, and with one of its variant properties StyleTraitValue not attached, then that means previously it must not exist):
                    var styleTraitValueProduct = this.entityManagementService.CreateEntity<StyleTraitValueProduct>(existingStyleTraitValue.Id, product.Id);
                    existingStyleTraitValueProducts.Add(styleTraitValueProduct);
                    remainingStyleTraitValueProductIds.Add(styleTraitValueProduct.Id);
                }
                else
                {
                    remainingStyleTraitValueProductIds.Add(existingStyleTraitValueProduct.Id);
                }
            }

            // Clean (delete) up leftover/orphaned StyleTraitValues for child Product:
            this.entityManagementService.BatchDelete<StyleTraitValueProduct>(
                x => x.ProductId == product.Id && !remainingStyleTraitValueProductIds.Contains(x.Id),
                100);
        }

        /// <summary>
        /// Syncs translations of two built-in product fields: ProductTitle is stored under
        /// shortDescription and UrlSegment under its own name, and every other name is ignored. An
        /// empty list leaves existing translations unchanged.
        /// </summary>
        private void ProcessSystemTranslationProperties(Guid productId, IReadOnlyCollection<SystemPropertyTranslatedValueDto> systemPropertyTranslatedValues, Dictionary<string, Language> languages)
        {
            if (systemPropertyTranslatedValues.Count == 0)
            {
                return;
            }

            var translationProperties = this.entityManagementService.GetEntities<TranslationProperty>(x => x.ParentTable == ProductTable && x.ParentId == productId
                                                                                                           && (x.Name == ShortDescription || x.Name == "UrlSegment")).ToList();
            List<Guid> deletingTranslationPropertyIds = new List<Guid>();
            foreach (var translation in systemPropertyTranslatedValues)
            {
                switch (translation.Name)
                {
                    case "ProductTitle":
                    case "UrlSegment":
                        var convertedCommercePropertyName = translation.Name == "ProductTitle" ? ShortDescription : translation.Name;

                        if (!languages.TryGetValue(translation.LanguageCode, out var language))
                        {
                            // This continue moves on to the next translation in the foreach, not
                            // merely out of the switch.
                            continue;
                        }

                        var translatedValue = translation.Value.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                        // Matched by language and converted name; the same rule as the other
                        // translation steps applies: create when missing, delete when blank,
                        // update when changed.
                        var translationProperty = translationProperties.FirstOrDefault(x => x.LanguageId == language.Id && x.Name == convertedCommercePropertyName);
                        if (translationProperty == null)
                        {
                            if (!string.IsNullOrWhiteSpace(translatedValue))
                            {
                                translationProperty = this.entityManagementService.CreateEntity<TranslationProperty>(language.Id, ProductTable, productId, convertedCommercePropertyName);
                                translationProperty.TranslatedValue = translatedValue;
                                translationProperties.Add(translationProperty);
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(translatedValue))
                        {
                            deletingTranslationPropertyIds.Add(translationProperty.Id);
                        }
                        else if (translationProperty.TranslatedValue != translatedValue)
                        {
                            translationProperty.TranslatedValue = translatedValue;
                            translationProperty.AddSystemProperties(isNew: false);
                        }

                        break;
                    default: // do nothing
                        break;
                }
            }
            this.entityManagementService.BatchDelete<TranslationProperty>(
                x => deletingTranslationPropertyIds.Contains(x.Id),
                100);
        }
    }
}
