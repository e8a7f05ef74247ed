/*
 * Stamps audit fields on a business object, using the system user and one UTC timestamp.
 */
using Jalnotec.Common.Providers;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Pim.B2B.Subscriber.Constants;

namespace Jalnotec.Pim.B2B.Subscriber.Extensions;

internal static class EntityExtensions
{
    public static void AddSystemProperties<T>(this T entity, bool isNew = false)
        where T : class, IBusinessObject
    {
        // The same utcNow value goes into both Modified and Created, so a new entity gets
        // identical created and modified times.
        var utcNow = DateTimeProvider.Current.Now.ToUniversalTime();

        entity.ModifiedBy = ApplicationConstants.SystemUser;
        entity.ModifiedOn = utcNow;

        // Existing entities keep their original creation fields.
        if (!isNew)
        {
            return;
        }

        entity.CreatedBy = ApplicationConstants.SystemUser;
        entity.CreatedOn = utcNow;
    }
}
