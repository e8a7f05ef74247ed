/*
 * Reads and writes the pimProductLookup table, which pairs a PIM product id with a product name,
 * using parameterized raw SQL run through the entity management service. Reads go through
 * SqlExecuteReaderAsync and return DTOs. Writes batch every insert and update into one command
 * text sent through SqlExecuteNonQuery.
 */
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    internal class PimProductLookupService : IPimProductLookupService
    {
        private IEntityManagementService entityManagementService;

        public PimProductLookupService(IEntityManagementService entityManagementService)
        {
            this.entityManagementService = entityManagementService;
        }       

        /// <summary>
        /// Retrieves the pim product lookups with the specified PIM product ids.
        /// </summary>
        /// <param name="pimProductIds"></param>
        /// <returns></returns>
        public async Task<IReadOnlyCollection<PimProductLookupDto>> GetPimProductLookups(IReadOnlyCollection<Guid> pimProductIds)
        {
            // An empty id set returns an empty list without touching the database, which also
            // avoids building an empty IN () clause.
            if (pimProductIds.Count == 0)
            {
                return new List<PimProductLookupDto>();
            }

            var parameters = new Collection<IDbDataParameter>();
            var productIdParams = new List<string>();
            for (var idx = 0; idx < pimProductIds.Count; idx++)
            {
                // One parameter per id: three ids give IN
                // (@pimProductId0,@pimProductId1,@pimProductId2), so the ids are never
                // concatenated into the SQL text.
                var paramName = $"@pimProductId{idx}";
                productIdParams.Add(paramName);
                parameters.Add(new System.Data.SqlClient.SqlParameter(paramName, pimProductIds.ElementAt(idx)));
            }

            var query = "SELECT pimProductId, productName FROM pimProductLookup Where pimProductId IN (" + string.Join(",", productIdParams) + ")";
            // Column 0 is read as a Guid, and column 1 (productName) is stored in ProductNumber.
            return await entityManagementService.SqlExecuteReaderAsync(query, parameters, (reader) => new PimProductLookupDto { PimProductId = reader.GetGuid(0), ProductNumber = reader.GetString(1) });
        }

        /// <summary>
        /// Saves the specified pim product lookups to the database.
        /// </summary>
        /// <param name="newPimProductLookups"></param>
        /// <param name="updatePimProductLookups"></param>
        public void SaveProductLookups(IList<PimProductLookupDto> newPimProductLookups, IList<PimProductLookupDto> updatePimProductLookups)
        {
            // Nothing is sent to the database when both lists are empty.
            if (newPimProductLookups.Count == 0 && updatePimProductLookups.Count == 0)
            {
                return;
            }
            
            var queryBuilder = new StringBuilder();
            var parameters = new Collection<IDbDataParameter>();

            // Inserts use indices 0 to newPimProductLookups.Count - 1, and updates continue from
            // newPimProductLookups.Count, so parameter names never collide. For example, two new
            // and one update give @id0/@name0 and @id1/@name1 for the inserts, and @id2/@name2 for
            // updatePimProductLookups[0].
            for (var idx = 0; idx < newPimProductLookups.Count; idx++)
            {
                queryBuilder.AppendFormat(CultureInfo.InvariantCulture, "INSERT INTO pimProductLookup (pimProductId, ProductName) VALUES (@id{0},@name{0}); ", idx);
                parameters.Add(new System.Data.SqlClient.SqlParameter("@id" + idx.ToString(), newPimProductLookups[idx].PimProductId));
                parameters.Add(new System.Data.SqlClient.SqlParameter("@name" + idx.ToString(), newPimProductLookups[idx].ProductNumber));
            }

            for (var idx = newPimProductLookups.Count; idx < newPimProductLookups.Count + updatePimProductLookups.Count; idx++)
            {
                queryBuilder.AppendFormat(CultureInfo.InvariantCulture, "Update pimProductLookup Set ProductName = @name{0} WHERE pimProductId = @id{0}; ", idx);
                parameters.Add(new System.Data.SqlClient.SqlParameter("@id" + idx.ToString(), updatePimProductLookups[idx - newPimProductLookups.Count].PimProductId));
                parameters.Add(new System.Data.SqlClient.SqlParameter("@name" + idx.ToString(), updatePimProductLookups[idx - newPimProductLookups.Count].ProductNumber));
            }

            // All statements go out as one command text in the order built, inserts before
            // updates.
            this.entityManagementService.SqlExecuteNonQuery(queryBuilder.ToString(), parameters);
        }
    }
}
