/*
 * Mirrors one PIM variant type onto a StyleClass and its StyleTrait and StyleTraitValue children.
 * The PIM ids are reused as entity ids, so later messages find the same rows by id. A delete
 * removes the class if it exists. Otherwise the class and each trait and value sent are updated or
 * created, and their ids are recorded. Traits and values of the class that were not sent are then
 * batch-deleted before the single SaveChangesAsync call.
 */
using Jalnotec.Common.Extensions;
using Jalnotec.Core.SystemSetting.Groups.Integration;
using Jalnotec.Data.Entities;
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
    internal class VariantTypeMessageHandler : BaseMessageHandler<VariantTypeDto>
    {
        private readonly IEntityManagementService entityManagementService;

        public VariantTypeMessageHandler(
            IEntityManagementService entityManagementService,
            IntegrationConnectorSettings integrationConnectorSettings) : base(integrationConnectorSettings)
        {
            this.entityManagementService = entityManagementService;
        }

        protected override async Task<MessageProcessingResult> ProcessMessageAsync(VariantTypeDto variantType, CancellationToken cancellationToken)
        {
            var styleClass = entityManagementService.GetEntity<StyleClass>(variantType.Id);
            if (variantType.IsDeleted)
            {
                // A delete for an unknown class completes without saving, since nothing was
                // changed.
                if (styleClass != null)
                {
                    entityManagementService.DeleteEntity(styleClass);
                    await entityManagementService.SaveChangesAsync(cancellationToken);
                }
                return MessageProcessingResult.Complete;
            }

            if (styleClass != null)
            {
                styleClass.AddSystemProperties();
            }
            else
            {
                styleClass = entityManagementService.CreateEntity<StyleClass>(variantType.Name);
                // The generated id is replaced with the PIM id, so the GetEntity lookup by
                // variantType.Id matches this row on the next message.
                styleClass.Id = variantType.Id;
            }

            styleClass.Name = variantType.Name.TruncateToMaxLength<StyleClass>(x => x.Name);
            styleClass.Description = variantType.Description.TruncateToMaxLength<StyleClass>(x => x.Description);
            styleClass.IsActive = true;

            var remainingStyleTraitIds = new List<Guid>();
            var remainingStyleTraitValueIds = new List<Guid>();
            // Existing traits are loaded by class, and their values by trait id. ToDictionary runs
            // each query at once, so only values of traits already stored are loaded, and values
            // under traits created below are always new.
            var styleTraits = entityManagementService.GetEntities<StyleTrait>(x => x.StyleClassId == styleClass.Id).ToDictionary(o => o.Id, o => o);
            var styleTraitValues = entityManagementService.GetEntities<StyleTraitValue>(stv => styleTraits.Keys.Contains(stv.StyleTraitId))
                .ToDictionary(o => o.Id, o => o);
            foreach (var variantTypeProperty in variantType.VariantTypeProperties)
            {
                // Traits are matched by the PIM property id, not by display name, so a renamed
                // property updates its existing trait.
                if (!styleTraits.TryGetValue(variantTypeProperty.Id, out var styleTrait))
                {
                    styleTrait = entityManagementService.CreateEntity<StyleTrait>(styleClass.Id, variantTypeProperty.PropertyDisplayName);
                    styleTrait.Id = variantTypeProperty.Id;
                    styleTraits.Add(styleTrait.Id, styleTrait);
                }
                else
                {
                    styleTrait.Name = variantTypeProperty.PropertyDisplayName.TruncateToMaxLength<StyleTrait>(x => x.Name);
                    styleTrait.AddSystemProperties();
                }

                styleTrait.SortOrder = variantTypeProperty.SortOrder;
                styleTrait.DisplayType = variantTypeProperty.DisplayStyle.ToString();
                styleTrait.UnselectedValue = variantTypeProperty.UnselectedValue.TruncateToMaxLength<StyleTrait>(x => x.UnselectedValue);
                styleTrait.NumberOfSwatchesVisible = variantTypeProperty.NumberOfSwatchesVisible;
                styleTrait.DisplayTextWithSwatch = variantTypeProperty.ShowSwatchDescription;
                remainingStyleTraitIds.Add(styleTrait.Id);

                foreach (var variantTypePropertyValue in variantTypeProperty.VariantTypePropertyValues)
                {
                    // Values are matched by id across every loaded trait, not only the current
                    // one, and a matched value moves to the current trait.
                    if (!styleTraitValues.TryGetValue(variantTypePropertyValue.Id, out var styleTraitValue))
                    {
                        styleTraitValue = entityManagementService.CreateEntity<StyleTraitValue>(styleTrait.Id, variantTypePropertyValue.PropertyValue);
                        styleTraitValue.Id = variantTypePropertyValue.Id;
                        styleTraitValues.Add(styleTraitValue.Id, styleTraitValue);
                    }
                    else
                    {
                        styleTraitValue.StyleTraitId = styleTrait.Id;
                        styleTraitValue.Value = variantTypePropertyValue.PropertyValue.TruncateToMaxLength<StyleTraitValue>(x => x.Value);
                        styleTraitValue.AddSystemProperties();
                    }

                    styleTraitValue.SortOrder = variantTypePropertyValue.SortOrder;
                    styleTraitValue.Description = variantTypePropertyValue.SwatchDescription.TruncateToMaxLength<StyleTraitValue>(x => x.Description);
                    // The leading '#' is stripped, so "#1A2B3C" is stored as "1A2B3C".
                    styleTraitValue.SwatchColorValue = variantTypePropertyValue.SwatchHexCode?.TrimStart('#');
                    styleTraitValue.SwatchImageValue = variantTypePropertyValue.SwatchImage;
                    styleTraitValue.SwatchType = variantTypePropertyValue.SwatchType.ToString();
                    remainingStyleTraitValueIds.Add(styleTraitValue.Id);
                }
            }

            // Any trait of this class whose id was not sent in this message is removed, in batches
            // of 100.
            entityManagementService.BatchDelete<StyleTrait>(
                x => x.StyleClassId == styleClass.Id && !remainingStyleTraitIds.Contains(x.Id),
                batchSize: 100);

            // The keys now include traits created in this message and traits just marked for
            // removal. Values of removed traits are therefore deleted as well, together with
            // unsent values of the traits that are kept.
            var styleTraitIds = styleTraits.Keys;
            entityManagementService.BatchDelete<StyleTraitValue>(
                x => styleTraitIds.Contains(x.StyleTraitId) && !remainingStyleTraitValueIds.Contains(x.Id),
                batchSize: 100);

            await entityManagementService.SaveChangesAsync(cancellationToken);
            return MessageProcessingResult.Complete;
        }
    }
}
