/*
 * Contract for reading PIM product lookup records by product id and for saving new and changed
 * records in one call.
 */
using System;
using System.Collections.Generic;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

/// <summary>
/// SaveProductLookups takes inserts and updates as separate lists, so callers split records before
/// saving. Reading is asynchronous, while saving is synchronous.
/// </summary>
public interface IPimProductLookupService : IDependency
{
    /// <summary>
    ///     Gets product lookup records by Pim product IDs.
    /// </summary>
    /// <param name="pimProductIds">The collection of product IDs to retrieve.</param>
    /// <returns>A collection of PIM product lookup records.</returns>
    System.Threading.Tasks.Task<IReadOnlyCollection<PimProductLookupDto>> GetPimProductLookups(IReadOnlyCollection<Guid> pimProductIds);

    /// <summary>
    ///     Saves product lookup records to the database.
    /// </summary>
    /// <param name="newPimProductLookups">The collection of new product lookup records to save.</param>
    /// <param name="updatePimProductLookups">The collection of product lookup records to update.</param>
    void SaveProductLookups(IList<PimProductLookupDto> newPimProductLookups, IList<PimProductLookupDto> updatePimProductLookups);
}
