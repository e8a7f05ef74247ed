/*
 * Contract for adding a new HTML content version under a content manager. The optional language id
 * defaults to null.
 */
using System;
using Jalnotec.Core.Interfaces.Dependency;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

public interface IContentService : IDependency
{
    /// <summary>
    /// Creates a new version of HTML content in the specified language
    /// </summary>
    /// <param name="contentManagerId">The ID of the content manager</param>
    /// <param name="html">The HTML content to create</param>
    /// <param name="nonDefaultLanguageId">The ID of the language</param>
    void CreateContent(Guid contentManagerId, string html, Guid? nonDefaultLanguageId = null);
}
