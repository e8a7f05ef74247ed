/*
 * Applies one PIM property message to the catalogue through the entity management service, which
 * loads, creates and deletes entities, and every path ends in a single SaveChangesAsync call.
 * Properties mapped to the "_Attribute" field become attribute types. A delete removes or
 * deactivates the type stored under the old name. Any other message upserts the type under the new
 * name, then reconciles its values and translations. Other properties only copy their externally
 * managed flag onto the matching product property configuration. ProcessAttributeValues must run
 * before ProcessTranslatedValues, because both share one in-memory value list and translations are
 * accepted only for values in it.
 */
using Jalnotec.Common.Extensions;
using Jalnotec.Common.Helpers;
using Jalnotec.Common.Logging;
using Jalnotec.Core.Plugins.Utilities;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
using Jalnotec.Pim.B2B.Subscriber.Comparers;
using Jalnotec.Pim.B2B.Subscriber.Extensions;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Handlers
{
    internal class PropertyMessageHandler : BaseMessageHandler<PropertyDto>
    {
        private readonly IEntityManagementService entityManagementService;
        private readonly IntegrationConnectorSettings integrationConnectorSettings;

        /// <summary>
        /// MappedToField is compared with this ignoring case to choose the attribute path. The two
        /// translation constants are the Source values of TranslationDictionary rows: one for type
        /// labels, one for attribute values.
        /// </summary>
        private const string Attribute = "_Attribute";
        private const string TranslationDictionaryAttribute = "Attribute";
        private const string TranslationDictionaryAttributeValue = "AttributeValue";

        public PropertyMessageHandler(
            IEntityManagementService entityManagementService,
            IntegrationConnectorSettings integrationConnectorSettings) : base(integrationConnectorSettings)
        {
            this.entityManagementService = entityManagementService;
            this.integrationConnectorSettings = integrationConnectorSettings;
        }

        protected override async Task<MessageProcessingResult> ProcessMessageAsync(PropertyDto property, CancellationToken cancellationToken)
        {
            var isAttribute = property.MappedToField.EqualsIgnoreCase(Attribute);
            // The key for the existing type is built from the old name and display name, so a
            // delete finds the type as it was stored before the change.
            var attributeTypeName = GetAttributeKey(property.OldName, property.OldDisplayName);

            if (property.IsDeleted)
            {
                var existingAttributeType = entityManagementService.GetEntity<AttributeType>(attributeTypeName);
                if (existingAttributeType != null)
                {
                    // When DeleteEntity reports false, the type is kept but deactivated, so a
                    // delete that cannot remove it still retires it.
                    var deleted = entityManagementService.DeleteEntity(existingAttributeType);
                    if (!deleted)
                    {
                        existingAttributeType.IsActive = false;
                    }
                }
                else
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] AttributeType ({attributeTypeName}) does not exist!");
                }

                // A deleted property that is not mapped to an attribute does not return here. It
                // falls through to the product property configuration update below, and the type
                // removal staged above is saved there.
                if (isAttribute)
                {
                    await entityManagementService.SaveChangesAsync(cancellationToken);
                    return MessageProcessingResult.Complete;
                }
            }

            if (isAttribute)
            {
                var newAttributeTypeName = GetAttributeKey(property.NewName, property.NewDisplayName);
                var selectedAttributeType = entityManagementService.GetEntity<AttributeType>(newAttributeTypeName);
                // A null result means nothing is stored under the new key, so a type is created
                // under it. This path never reads the type under the old key.
                var isNewAttributeType = selectedAttributeType == null;
                if (isNewAttributeType)
                {
                    selectedAttributeType = entityManagementService.CreateEntity<AttributeType>(newAttributeTypeName);
                }
                else
                {
                    selectedAttributeType.AddSystemProperties();
                }

                selectedAttributeType.IsActive = true;
                // The label is set before ProcessTranslatedValues runs. A "displayName"
                // translation is keyed on this truncated label and is skipped when the label is
                // blank.
                selectedAttributeType.Label = property.NewDisplayName.TruncateToMaxLength<AttributeType>(x => x.Label);
                selectedAttributeType.IsFilter = property.IsFilter;
                selectedAttributeType.IsComparable = property.IsComparable;
                selectedAttributeType.IsSearchable = property.IsSearchable;
                selectedAttributeType.IncludeOnProduct = property.IncludeOnProduct;

                // A type created just now cannot have stored values, so the query is skipped and
                // an empty list is used. The list is then changed in place by
                // ProcessAttributeValues and read by ProcessTranslatedValues.
                var existingAttributeValues = isNewAttributeType
                    ? new List<AttributeValue>()
                    : entityManagementService.GetEntities<AttributeValue>(x => x.AttributeTypeId == selectedAttributeType.Id).ToList();

                ProcessAttributeValues(selectedAttributeType.Id, existingAttributeValues, property.ValueChanges);
                ProcessTranslatedValues(selectedAttributeType, existingAttributeValues, property.TranslatedValues.ToList());

                await entityManagementService.SaveChangesAsync(cancellationToken);
                return MessageProcessingResult.Complete;
            }

            // The property configuration is found by this configuration's Id together with
            // MappedToField. A missing entity configuration or property is only logged, and
            // nothing is changed.
            var productEntityConfiguration = entityManagementService.GetEntity<EntityConfiguration>("product");
            if (productEntityConfiguration == null)
            {
                LogHelper.For(this).Warn("[PIM-Connector] EntityConfiguration for product does not exist!");
            }
            else
            {
                var propertyConfiguration =
                    entityManagementService.GetEntity<PropertyConfiguration>(productEntityConfiguration.Id, property.MappedToField);
                if (propertyConfiguration == null)
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Could not find mapped property \"{property.MappedToField}\" for PIM property \"{attributeTypeName}\".");
                }
                else
                {
                    propertyConfiguration.SyncToPim = property.IsExternallyManaged;
                    propertyConfiguration.AddSystemProperties();
                }
            }

            // This save runs even when only a warning was logged, so an attribute type deletion
            // staged for a non-attribute property is still written.
            await entityManagementService.SaveChangesAsync(cancellationToken);
            return MessageProcessingResult.Complete;
        }

        /// <summary>
        /// Applies each value change in order to both the stored entities and the attributeValues
        /// list, so a later change in the same message sees values that earlier ones added, renamed
        /// or removed. Every match on Value ignores case.
        /// </summary>
        private void ProcessAttributeValues(
            Guid attributeTypeId,
            List<AttributeValue> attributeValues,
            IEnumerable<PropertyValueChangeDto> valueChanges)
        {
            foreach (var valueChange in valueChanges)
            {
                if (valueChange.IsDelete)
                {
                    // delete
                    var attributeValueToDelete = attributeValues.FirstOrDefault(o => o.Value.EqualsIgnoreCase(valueChange.OldValue));
                    // A delete for a value that is not in the list is ignored. Removing it from
                    // the list keeps later changes and the translation step from matching it.
                    if (attributeValueToDelete != null)
                    {
                        attributeValues.Remove(attributeValueToDelete);
                        entityManagementService.DeleteEntity(attributeValueToDelete);
                    }
                    continue;
                }

                if (valueChange.IsAdd)
                {
                    // new
                    var newAttributeValue = attributeValues.FirstOrDefault(o => o.Value.EqualsIgnoreCase(valueChange.NewValue));
                    // An add for a value that already exists, for example one deactivated earlier,
                    // reactivates that value and gives it the new DisplaySequence instead of
                    // creating a duplicate.
                    if (newAttributeValue != null)
                    {
                        // exists already so just update the sort order
                        newAttributeValue.SortOrder = valueChange.DisplaySequence;
                        newAttributeValue.IsActive = true;
                        newAttributeValue.AddSystemProperties();
                    }
                    else
                    {
                        // new
                        var newAttribute = entityManagementService.CreateEntity<AttributeValue>(attributeTypeId, valueChange.NewValue);
                        newAttribute.IsActive = true;
                        newAttribute.SortOrder = valueChange.DisplaySequence;
                        attributeValues.Add(newAttribute);
                    }
                    continue;
                }

                // old -> new
                var existingOldAttributeValue = attributeValues.FirstOrDefault(o => o.Value.EqualsIgnoreCase(valueChange.OldValue));
                var existingNewAttributeValue = attributeValues.FirstOrDefault(o => o.Value.EqualsIgnoreCase(valueChange.NewValue));
                // There are four cases. If neither the old nor the new value is stored, the new
                // value is created. If only the new value is stored, it is reactivated. If the old
                // value is stored and the new one is missing, or the change is sequence-only, the
                // old entity is renamed in place. If both are stored, the old value is merged into
                // the new one.
                if (existingOldAttributeValue == null)
                {
                    if (existingNewAttributeValue == null)
                    {
                        var newAttribute = entityManagementService.CreateEntity<AttributeValue>(attributeTypeId, valueChange.NewValue);
                        newAttribute.IsActive = true;
                        newAttribute.SortOrder = valueChange.DisplaySequence;
                        attributeValues.Add(newAttribute);
                    }
                    else
                    {
                        existingNewAttributeValue.SortOrder = valueChange.DisplaySequence;
                        existingNewAttributeValue.IsActive = true;
                        existingNewAttributeValue.AddSystemProperties();
                    }
                }
                else if (existingNewAttributeValue == null || valueChange.ChangeDisplaySequenceOnly)
                {
                    // When OldValue and NewValue match ignoring case, both lookups return the same
                    // entity. ChangeDisplaySequenceOnly routes such a change here, so the entity
                    // is updated in place rather than merged into itself, and its active state
                    // stays as it was.
                    existingOldAttributeValue.Value = valueChange.NewValue;
                    existingOldAttributeValue.SortOrder = valueChange.DisplaySequence;
                    existingOldAttributeValue.IsActive = valueChange.ChangeDisplaySequenceOnly
                        ? existingOldAttributeValue.IsActive
                        : true;
                    existingOldAttributeValue.AddSystemProperties();
                }
                else
                {
                    // For example, if "Red" is renamed to "Crimson" and both exist, "Crimson" is
                    // kept and activated and "Red" is deleted. Every ProductAttributeValue that
                    // pointed at the Red Id is repointed to the Crimson Id, so product assignments
                    // survive the merge.
                    existingNewAttributeValue.SortOrder = valueChange.DisplaySequence;
                    existingNewAttributeValue.IsActive = true;
                    existingNewAttributeValue.AddSystemProperties();
                    attributeValues.Remove(existingOldAttributeValue);
                    entityManagementService.DeleteEntity(existingOldAttributeValue);

                    var affectedProductAttributeValues = entityManagementService.GetEntities<ProductAttributeValue>(
                        x => x.AttributeValueId == existingOldAttributeValue.Id);
                    foreach (var affectedProductAttributeValue in affectedProductAttributeValues)
                    {
                        affectedProductAttributeValue.AttributeValueId = existingNewAttributeValue.Id;
                        affectedProductAttributeValue.AddSystemProperties();
                    }
                }
            }
        }

        /// <summary>
        /// Upserts TranslationDictionary rows for the type label and its values, one row per
        /// translated entry whose language, key and target all exist. Any other entry is logged and
        /// skipped.
        /// </summary>
        private void ProcessTranslatedValues(
            AttributeType attributeType,
            IReadOnlyCollection<AttributeValue> attributeValues,
            IReadOnlyCollection<PropertyTranslatedValueDto> propertyTranslatedValues)
        {
            var distinctLanguageCodes = propertyTranslatedValues.Select(o => o.LanguageCode).Distinct().ToArray();
            // With no entries there is nothing to translate, so the language and dictionary
            // queries are skipped.
            if (distinctLanguageCodes.Length == 0) return;

            // Languages are fetched with one single-item key list per distinct code, then indexed
            // by LanguageCode for the lookup on each entry.
            var languageDictionary = entityManagementService.GetEntities<Language>(distinctLanguageCodes.Select(o => new List<object> { o }).ToList()).ToDictionary(o => o.LanguageCode, o => o);
            // The Contains filter on "Attribute" matches both the "Attribute" and the
            // "AttributeValue" sources. Label and value translations for every attribute type are
            // therefore preloaded into one map, keyed by source, keyword and language id through
            // CaseInsensitiveKeyComparer.
            var translationDictionary = entityManagementService.GetEntities<TranslationDictionary>(
                x => x.Source.Contains(TranslationDictionaryAttribute) && x.LanguageId != null)
                .ToDictionary(o => (o.Source, o.Keyword, o.LanguageId.Value), CaseInsensitiveKeyComparer.Default);

            foreach (var propertyTranslatedValue in propertyTranslatedValues)
            {
                if (!languageDictionary.TryGetValue(propertyTranslatedValue.LanguageCode, out var language))
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Could not find language \"{propertyTranslatedValue.LanguageCode}\".");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(propertyTranslatedValue.TranslatedKey))
                {
                    LogHelper.For(this).Warn("[PIM-Connector] Missing TranslationKey.");
                    continue;
                }

                // The key "displayName", compared ignoring case, marks a translation of the type
                // label. Any other key must name one of the current attribute values.
                var isLabel = propertyTranslatedValue.TranslatedKey.EqualsIgnoreCase("displayName");
                if (isLabel)
                {
                    if (string.IsNullOrWhiteSpace(attributeType.Label))
                    {
                        LogHelper.For(this).Warn($"[PIM-Connector] Unable to add a translation value for Label of Attribute type \"{attributeType.Name}\".");
                        continue;
                    }
                }
                else if (!attributeValues.Any(o => o.Value.EqualsIgnoreCase(propertyTranslatedValue.TranslatedKey)))
                {
                    LogHelper.For(this).Warn($"[PIM-Connector] Unable to add a translation value for the non-existent Attribute Type \"{propertyTranslatedValue.TranslatedKey}\" of Attribute Type \"{attributeType.Name}\".");
                    continue;
                }

                // For example, key "displayName" with label "Colour", in a language with Id L,
                // looks up ("Attribute", "Colour", L). Key "Red" looks up ("AttributeValue",
                // "Red", L), using the key as sent rather than the stored value's casing.
                var source = isLabel ? TranslationDictionaryAttribute : TranslationDictionaryAttributeValue;
                var keyWord = isLabel ? attributeType.Label : propertyTranslatedValue.TranslatedKey;

                if (translationDictionary.TryGetValue((source, keyWord, language.Id), out var existingTranslationDictionary))
                {
                    existingTranslationDictionary.Translation = propertyTranslatedValue.TranslatedValue.TruncateToMaxLength<TranslationDictionary>(x => x.Translation);
                    existingTranslationDictionary.AddSystemProperties();
                }
                else
                {
                    var newTranslationDictionary = entityManagementService.CreateEntity<TranslationDictionary>(language.Id, source, keyWord);
                    newTranslationDictionary.Translation = propertyTranslatedValue.TranslatedValue.TruncateToMaxLength<TranslationDictionary>(x => x.Translation);
                    // The new row is added to the map, so a repeated key and language later in the
                    // same message updates this row instead of creating a second one.
                    translationDictionary.Add((source, keyWord, language.Id), newTranslationDictionary);
                }
            }
        }
    }
}
