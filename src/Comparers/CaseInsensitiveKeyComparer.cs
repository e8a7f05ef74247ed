/*
 * Compares product-id, hash and tenant keys, treating the two strings with EqualsIgnoreCase and
 * matching the tenant exactly.
 */
using System;
using System.Collections.Generic;

namespace Jalnotec.Pim.B2B.Subscriber.Comparers;

internal class CaseInsensitiveKeyComparer : IEqualityComparer<(string PimProductId, string CmsHash, Guid TenantId)>
{
    public static readonly CaseInsensitiveKeyComparer Default = new CaseInsensitiveKeyComparer();

    public bool Equals((string PimProductId, string CmsHash, Guid TenantId) x, (string PimProductId, string CmsHash, Guid TenantId) y)
    {
        return x.CmsHash.EqualsIgnoreCase(y.CmsHash) &&
               x.TenantId == y.TenantId &&
               x.PimProductId.EqualsIgnoreCase(y.PimProductId);
    }

    public int GetHashCode((string PimProductId, string CmsHash, Guid TenantId) obj)
    {
        // Both strings are hashed with OrdinalIgnoreCase, so 'ABC' and 'abc' share a code, and
        // null hashes like an empty string. Because of the XOR, swapping the product id and the
        // hash gives the same code, and Equals still tells them apart.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.PimProductId ?? string.Empty) ^
               StringComparer.OrdinalIgnoreCase.GetHashCode(obj.CmsHash ?? string.Empty) ^
               obj.TenantId.GetHashCode();
    }
}
