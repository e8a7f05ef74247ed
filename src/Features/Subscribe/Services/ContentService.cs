/*
 * Adds a new Content revision for a content manager when the incoming HTML differs from the latest
 * stored revision. It finds the newest revision for the same language, the default persona and the
 * Desktop device type, then creates the next revision through
 * IEntityManagementService.CreateEntity.
 */
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

using System;
using System.Web;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    using System.Linq;

    using Jalnotec.Common.Providers;
    using Jalnotec.Data.Entities;

    /// <summary>
    /// Service for managing Content entities.
    /// </summary>
    internal class ContentService : IContentService
    {
        private IEntityManagementService entityManagementService;
        private readonly string defaultDeviceType;

        public ContentService(
            IEntityManagementService entityManagementService)
        {
            this.entityManagementService = entityManagementService;

            defaultDeviceType = "Desktop";
        }

        public void CreateContent(Guid contentManagerId, string html, Guid? nonDefaultLanguageId = null)
        {
            var decodedHtml = HttpUtility.HtmlDecode(html ?? string.Empty);
            // Without an explicit language the default language is used, so one contentManagerId
            // can carry a separate revision chain per language.
            var languageId = nonDefaultLanguageId ?? this.entityManagementService.GetDefaultLanguage().Id;
            var defaultPersona = this.entityManagementService.GetDefaultPersona();

            var lastContent = this.entityManagementService.GetEntities<Content>(
                    x =>
                        x.ContentManagerId == contentManagerId && x.LanguageId == languageId
                        && x.PersonaId == defaultPersona.Id && x.DeviceType == this.defaultDeviceType)
                .OrderByDescending(o => o.PublishToProductionOn)
                .FirstOrDefault();

            // A revision is added only in two cases: there is no prior revision and the decoded
            // HTML is not blank, or a prior revision exists and its Html differs. For example, a
            // blank first message adds nothing, and so does the same HTML sent twice.
            if(!(lastContent == null && !string.IsNullOrWhiteSpace(decodedHtml) || lastContent != null && lastContent.Html != decodedHtml))
            {
                return;
            }

            var now = DateTimeProvider.Current.Now.ToUniversalTime();
            // This method does not save. CreateEntity has already inserted the entity into the
            // repository, and the properties below are set on that inserted instance, overwriting
            // any ContentManagerId that CreateEntity assigned.
            var content = this.entityManagementService.CreateEntity<Content>();
            content.Name = "New Revision";
            content.ContentManagerId = contentManagerId;
            content.PublishToProductionOn = now;
            content.SubmittedForApprovalOn = now;
            content.ApprovedOn = now;
            content.LanguageId = languageId;
            content.PersonaId = defaultPersona.Id;
            content.DeviceType = defaultDeviceType;
            content.Html = decodedHtml ?? string.Empty;
            // Revision numbers continue from the latest one: no prior revision gives 1, and a
            // prior revision 3 gives 4.
            content.Revision = (lastContent?.Revision ?? 0) + 1;
        }
    }
}
