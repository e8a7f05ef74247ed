/*
 * Syncs one category tree message into the store catalogue, once for each website the message
 * names. ProcessMessageAsync resolves the websites, then loads the category and its parent for all
 * of them in one query. For each website it deletes the category, or creates or updates it. It
 * then hands the category to ProcessCategoryTreeProperty for attribute links and to
 * ProcessTranslatedValues for per-language values. Every change is only staged through
 * entityManagementService until the single SaveChangesAsync at the end, so nothing is written if
 * an exception is thrown before that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Common.Logging;
using Jalnotec.Common.Providers;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.B2B.Subscriber.Comparers;
using Jalnotec.Pim.B2B.Subscriber.Extensions;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers
{
    /// <summary>
    /// Handles CategoryTreeDto messages by overriding ProcessMessageAsync from BaseMessageHandler,
    /// which receives the connector settings.
    /// </summary>
    internal class CategoryTreeMessageHandler : BaseMessageHandler<CategoryTreeDto>
    {
        #region Constructors

        public CategoryTreeMessageHandler(IEntityManagementService entityManagementService, IntegrationConnectorSettings integrationConnectorSettings, IContentService contentService)
            : base(integrationConnectorSettings)
        {
            this.entityManagementService = entityManagementService;
            this.contentService = contentService;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Returns Complete on every path it reaches, including when nothing could be synced, so a
        /// missing website or parent only produces a warning.
        /// </summary>
        protected override async Task<MessageProcessingResult> ProcessMessageAsync(CategoryTreeDto categoryTree, CancellationToken cancellationToken)
        {
            if (!categoryTree.Websites.Any())
            {
                LogHelper.For(this).Warn($"[PIM-Connector] There is no website for category {categoryTree.Name}");
                return MessageProcessingResult.Complete;
            }
            // Looks websites up by name, and the resulting map ignores case; ToDictionary throws
            // if two websites returned differ only by case.
            var existingWebsiteIdsByPimWebsiteName = entityManagementService
                .GetEntities<Website>(categoryTree.Websites.Select(x => new List<object>
                {
                    x.Name
                }).ToList())
                .ToDictionary(x => x.Name, x => x.Id, StringComparer.OrdinalIgnoreCase);
            // Stops only when none of the named websites exist; a partial match carries on, and
            // the loop skips the missing ones.
            if (existingWebsiteIdsByPimWebsiteName.Count == 0)
            {
                LogHelper.For(this).Warn($"[PIM-Connector] Website(s) {string.Join(", ", categoryTree.Websites.Select(x => x.Name))} not found.");
                return MessageProcessingResult.Complete;
            }
            var existingWebsiteIds = existingWebsiteIdsByPimWebsiteName.Values.ToArray();
            // One query fetches both the category and its parent across all matched websites, so
            // the loop below can pick per website without more queries.
            var existingCategories = entityManagementService
                .GetEntities<Category>(x => (x.PimCategoryId == categoryTree.Id || (categoryTree.ParentId.HasValue && x.PimCategoryId == categoryTree.ParentId.Value)) && existingWebsiteIds.Contains(x.WebsiteId))
                .ToArray();
            foreach (var pimWebsite in categoryTree.Websites)
            {
                if (!existingWebsiteIdsByPimWebsiteName.TryGetValue(pimWebsite.Name, out var websiteId))
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Website {pimWebsite.Name} does not exist.");
                    continue;
                }
                // The same PIM category can exist once per website, so the match uses both
                // WebsiteId and PimCategoryId.
                var category = existingCategories.FirstOrDefault(x => x.WebsiteId == websiteId && x.PimCategoryId == categoryTree.Id);
                //Delete categories
                if (categoryTree.IsDeleted)
                {
                    // A delete for a category this website never had is ignored; the continue
                    // skips all updates either way.
                    if (category != null)
                    {
                        entityManagementService.DeleteEntity(category);
                    }
                    continue;
                }
                //Find parent category
                Guid? parentId = null;
                // Only a child whose parent already exists on this website is synced; without it
                // the category is neither created nor updated here.
                if (categoryTree.ParentId != null)
                {
                    var parentCategory =
                        existingCategories.FirstOrDefault(x => x.WebsiteId == websiteId && x.PimCategoryId == categoryTree.ParentId.Value);
                    if (parentCategory == null)
                    {
                        LogHelper.For(this).Warn($"[PIM-Connector] Unable to assign parent category for {categoryTree.Name}!");
                        continue;
                    }
                    parentId = parentCategory.Id;
                }

                var isNew = category == null;
                if (isNew)
                {
                    category = entityManagementService.CreateEntity<Category>(websiteId, parentId, categoryTree.Name);
                }
                else
                {
                    category.AddSystemProperties();
                }

                category.ParentId = parentId;
                category.PimCategoryId = categoryTree.Id;
                //The category names and URL segments should match the name and URL segment in our PIM so that it makes it easy to troubleshoot.
                category.Name = categoryTree.Name.TruncateToMaxLength<Category>(x => x.Name);
                category.ShortDescription = categoryTree.Name.TruncateToMaxLength<Category>(x => x.ShortDescription);
                category.UrlSegment = categoryTree.UrlSegment.TruncateToMaxLength<Category>(x => x.UrlSegment);
                category.SortOrder = categoryTree.DisplaySequence;
                // Missing image, alt text and Open Graph values become empty strings before
                // truncation, so these columns never receive null.
                category.SmallImagePath = (categoryTree.ImageUrlSmall ?? "").TruncateToMaxLength<Category>(x => x.SmallImagePath);
                // The original large image wins when it is not blank; otherwise ImageUrlLarge is
                // used, and null becomes empty.
                category.LargeImagePath = (string.IsNullOrWhiteSpace(categoryTree.ImageUrlLargeOriginal) ? categoryTree.ImageUrlLarge : categoryTree.ImageUrlLargeOriginal).EmptyIfNull().TruncateToMaxLength<Category>(x => x.LargeImagePath);
                category.ImageAltText = (categoryTree.ImageAltText ?? "").TruncateToMaxLength<Category>(x => x.ImageAltText);
                category.ExcludeFromRecommendations = categoryTree.ExcludedFromDynamicRecommendations;
                // A missing activation date activates the category immediately, taking the time
                // from DateTimeProvider.Current; DeactivateOn stays null if absent.
                category.ActivateOn = categoryTree.ActivateOn ?? DateTimeProvider.Current.Now;
                category.DeactivateOn = categoryTree.DeactivateOn;
                category.MetaDescription = (categoryTree.MetaDescription ?? "");
                category.MetaKeywords = (categoryTree.MetaKeywords ?? "");
                category.OpenGraphTitle = (categoryTree.OpenGraphTitle ?? "").TruncateToMaxLength<Category>(x => x.OpenGraphTitle);
                category.OpenGraphUrl = (categoryTree.OpenGraphUrl ?? "").TruncateToMaxLength<Category>(x => x.OpenGraphUrl);
                category.OpenGraphImage = (categoryTree.OpenGraphImage ?? "").TruncateToMaxLength<Category>(x => x.OpenGraphImage);
                category.PageTitle = (categoryTree.PageTitle ?? "").TruncateToMaxLength<Category>(x => x.PageTitle);
                var categoryAttributeTypes = isNew
                    ? new List<CategoryAttributeType>()
                    : entityManagementService
                        .GetEntities<CategoryAttributeType>(x => x.CategoryId == category.Id)
                        .ToList();
                // The description is written only when the category already points to a content
                // manager record; otherwise it is dropped.
                if (category.ContentManagerId != null)
                {
                    contentService.CreateContent(category.ContentManagerId.Value, categoryTree.Description);
                }

                // Receives the same list instance that is filtered here, so additions and removals
                // made while processing properties are seen across that call.
                ProcessCategoryTreeProperty(category.Id, categoryAttributeTypes, categoryTree.Properties.ToArray());
                ProcessTranslatedValues(category, categoryTree.TranslatedValues.ToArray(), categoryTree.TranslatedAssetAltTexts.ToArray());
            }

            // One save covers deletions, creations and updates for every website in the message.
            await entityManagementService.SaveChangesAsync(cancellationToken);
            return MessageProcessingResult.Complete;
        }

        /// <summary>
        /// Links attribute types to a category, updating, creating or removing links named in the
        /// message; links not mentioned are left as they are.
        /// </summary>
        private void ProcessCategoryTreeProperty(Guid categoryId, List<CategoryAttributeType> categoryAttributeTypes, IReadOnlyCollection<CategoryTreePropertyDto> properties)
        {
            // An empty property list changes nothing, so existing links are kept rather than
            // cleared.
            if (properties.Count == 0)
            {
                return;
            }
            var attributeKeys = GetAttributeKeys(properties.Select(x => x.PropertyName), properties.Select(x => x.PropertyDisplayName));
            // All attribute types are fetched in one query by key; the map ignores case, to match
            // keys built by GetAttributeKey.
            var attributeTypesByName = entityManagementService
                .GetEntities<AttributeType>(attributeKeys.Select(x => new List<object>
                {
                    x
                }).ToList())
                .ToDictionary(x => x.Name, x => x.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var property in properties)
            {
                var attributeKey = GetAttributeKey(property.PropertyName, property.PropertyDisplayName);
                // Properties whose attribute type does not exist in the store are skipped with a
                // warning, never created.
                if (!attributeTypesByName.TryGetValue(attributeKey, out var attributeTypeId))
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Unable to find Attribute Type {attributeKey}!");
                    continue;
                }
                var categoryAttributeType = categoryAttributeTypes.FirstOrDefault(x =>
                    x.AttributeTypeId == attributeTypeId);
                if (categoryAttributeType != null)
                {
                    if(property.IsDeleted)
                    {
                        // Removing the link from the list as well stops a later property for the
                        // same attribute type from matching a deleted entity.
                        categoryAttributeTypes.Remove(categoryAttributeType);
                        entityManagementService.DeleteEntity(categoryAttributeType);
                        continue;
                    }
                    categoryAttributeType.SortOrder = property.SortOrder;
                    // An existing link is re-activated and its sort order refreshed, even if it
                    // was inactive before.
                    categoryAttributeType.IsActive = true;
                    categoryAttributeType.AddSystemProperties();
                    continue;
                }
                // A delete for a link that does not exist needs no action.
                if (property.IsDeleted)
                {
                    continue;
                }
                categoryAttributeType = entityManagementService.CreateEntity<CategoryAttributeType>(categoryId, attributeTypeId);
                categoryAttributeType.IsActive = true;
                categoryAttributeType.SortOrder = property.SortOrder;
                // Adding the new link to the list means a second property for the same attribute
                // type in this message updates this link instead of creating a duplicate.
                categoryAttributeTypes.Add(categoryAttributeType);
            }
        }

        /// <summary>
        /// Writes per-language translations of the category's text fields and image alt text, plus
        /// translated descriptions through the content service.
        /// </summary>
        private void ProcessTranslatedValues(Category category, IReadOnlyCollection<CategoryTreeTranslatedValueDto> translatedValues, IReadOnlyCollection<TranslatedAssetAltTextDto> translatedAssetAltTexts)
        {
            // Collects language codes from both inputs so one query can load every language
            // needed.
            var languageCodes = translatedValues.Select(x => x.LanguageCode).Union(translatedAssetAltTexts.Select(x => x.LanguageCode)).Distinct().ToArray();
            if (languageCodes.Length == 0)
            {
                return;
            }
            // Unlike the website map, this dictionary uses the default comparer, so language codes
            // must match case exactly.
            var languagesByLanguageCode = entityManagementService.GetEntities<Language>(languageCodes.Select(o => new List<object>
            {
                o
            }).ToList()).ToDictionary(x => x.LanguageCode, x => x);
            if (languagesByLanguageCode.Count == 0)
            {
                LogHelper.For(this).Warn("[PIM-Connector] There is no language available for translation.");
                return;
            }
            var languageIds = languagesByLanguageCode.Select(x => x.Value.Id);
            // Loads the category's existing translations for those languages once;
            // UpdateTranslatedProperty then reads and extends this map.
            var translationProperties = entityManagementService
                .GetEntities<TranslationProperty>(x => x.ParentTable == Category.ToLower() && x.ParentId == category.Id && languageIds.Contains(x.LanguageId))
                .ToDictionary(o => (o.Name, o.ParentTable, o.LanguageId), o => o, CaseInsensitiveKeyComparer.Default);
            foreach (var translatedValue in translatedValues)
            {
                if (!languagesByLanguageCode.TryGetValue(translatedValue.LanguageCode, out var language))
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Could not find language \"{translatedValue.LanguageCode}\".");
                    continue;
                }
                UpdateTranslatedProperty(nameof(category.ShortDescription), category.ShortDescription, translatedValue.Name, language.Id);
                UpdateTranslatedProperty(nameof(category.UrlSegment), category.UrlSegment, translatedValue.UrlSegment, language.Id);
                UpdateTranslatedProperty(nameof(category.PageTitle), category.PageTitle, translatedValue.PageTitle, language.Id);
                UpdateTranslatedProperty(nameof(category.MetaDescription), category.MetaDescription, translatedValue.MetaDescription, language.Id);
                UpdateTranslatedProperty(nameof(category.MetaKeywords), category.MetaKeywords, translatedValue.MetaKeywords, language.Id);
                UpdateTranslatedProperty(nameof(category.OpenGraphTitle), category.OpenGraphTitle, translatedValue.OpenGraphTitle, language.Id);
                UpdateTranslatedProperty(nameof(category.OpenGraphUrl), category.OpenGraphUrl, translatedValue.OpenGraphUrl, language.Id);
                if (category.ContentManagerId != null)
                {
                    // Each translated description is stored under its language, but only when the
                    // category has a content manager record.
                    contentService.CreateContent(category.ContentManagerId.Value, translatedValue.Description, language.Id);
                }
            }
            foreach (var translatedAssetAltText in translatedAssetAltTexts)
            {
                if (!languagesByLanguageCode.TryGetValue(translatedAssetAltText.LanguageCode, out var language))
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Could not find language \"{translatedAssetAltText.LanguageCode}\".");
                    continue;
                }
                // Alt texts come from a separate list, so a language can have alt text without
                // other translated values.
                UpdateTranslatedProperty(nameof(category.ImageAltText), category.ImageAltText, translatedAssetAltText.AltText, language.Id);
            }
            void UpdateTranslatedProperty(string propertyName, string originalValue, string translationValue, Guid languageId)
            {
                // No translation is stored for a field whose base value is blank, and a blank
                // translation leaves any existing one untouched rather than clearing it.
                if (string.IsNullOrWhiteSpace(originalValue) || string.IsNullOrWhiteSpace(translationValue))
                {
                    return;
                }
                var key = (propertyName, Category, languageId);
                if (translationProperties.TryGetValue(key, out var translationProperty))
                {
                    translationProperty.TranslatedValue = translationValue.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                    translationProperty.AddSystemProperties();
                }
                else
                {
                    translationProperty = entityManagementService.CreateEntity<TranslationProperty>(languageId, Category, category.Id, propertyName);
                    translationProperty.TranslatedValue = translationValue.TruncateToMaxLength<TranslationProperty>(x => x.TranslatedValue);
                    // Adding the new entity to the map means a repeated language later in the
                    // message updates it. For example, two entries for one language give one
                    // created row, then an overwrite.
                    translationProperties.Add(key, translationProperty);
                }
            }
        }
        #endregion

        #region Private fields

        private IEntityManagementService entityManagementService;
        private IContentService contentService;
        /// <summary>
        /// Used both as the ParentTable filter and as the table part of every translation key and
        /// new translation.
        /// </summary>
        private const string Category = "category";

        #endregion
    }
}
