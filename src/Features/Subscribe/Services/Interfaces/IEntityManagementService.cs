/*
 * Data-access contract for business objects. It covers lookups by id or by natural keys, queryable
 * filtering, creation, single and batched deletes, existence checks, default language and persona
 * lookups, raw SQL execution, entity metadata and saving. Every entity method is limited to
 * reference types that implement IBusinessObject. Reads and writes go through entity methods,
 * while the SQL methods take a caller-built parameter collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Data.Entities.Dtos;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

/// <summary>
/// Overload choice matters here. A single Guid argument binds to GetEntity&lt;T&gt;(Guid), not to
/// the natural-key overload, so one Guid natural key has to be passed inside an object array.
/// Calling GetEntities&lt;T&gt;() with no argument picks the queryable overload with a null
/// condition. GetDefaultLanguage may return null, unlike GetDefaultPersona, so callers must check
/// it. SqlExecuteReaderAsync uses the caller's map function on the reader to produce each result.
/// </summary>
public interface IEntityManagementService : IDependency
{
    /// <summary>
    /// Gets entity by its ID.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="id">The id.</param>
    /// <returns>The business object.</returns>
    T GetEntity<T>(Guid id) 
        where T : class, IBusinessObject;

    /// <summary>
    /// Gets entity by its ID.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="naturalKeys">The mandatory natural key params.</param>
    /// <returns>The business object.</returns>
    T GetEntity<T>(params object[] naturalKeys)
        where T : class, IBusinessObject;

    /// <summary>
    /// Gets the entities by their natural keys values.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="listOfNaturalKeys">The list of natural keys values.</param>
    /// <returns>Collection of business objects.</returns>
    IEnumerable<T> GetEntities<T>(List<List<object>> listOfNaturalKeys)
        where T : class, IBusinessObject;

    /// <summary>
    /// Gets all the entities in an IQueryable.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <returns>Queryable business objects.</returns>
    IQueryable<T> GetEntities<T>(Expression<Func<T, bool>>? condition = null)
        where T : class, IBusinessObject;

    /// <summary>
    /// Deletes the entity.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="entity">The entity.</param>
    /// <returns>true if the entity can be deleted; otherwise, false.</returns>
    bool DeleteEntity<T>(T entity)
        where T : class, IBusinessObject;

    /// <summary>
    /// Deletes entities in batches to optimize memory usage and performance for large datasets.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="where">Condition for a delete operation.</param>
    /// <param name="batchSize">The batch size for deletion operations, since default IQueryable.Delete() does not have a batch size parameter</param>
    void BatchDelete<T>(Expression<Func<T, bool>> where, int batchSize = 100)
        where T : class, IBusinessObject;

    /// <summary>
    /// Creates the entity with the specified natural keys.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <param name="naturalKeys">The mandatory natural key params.</param> 
    /// <returns>The business object.</returns>
    T CreateEntity<T>(params object[] naturalKeys)
        where T : class, IBusinessObject;

    /// <summary>
    /// Checks (with the help of the specified condition) if the entity exists in the storage
    /// </summary>
    /// <typeparam name="T">Type of entity which implements the IBusinessObject interface</typeparam>
    /// <param name="condition">Condition for searching the entity</param>
    /// <returns>True if the entity exists, otherwise False</returns>
    Task<bool> IsExistedAsync<T>(Expression<Func<T, bool>> condition)
        where T : class, IBusinessObject;

    /// <summary>
    /// Gets the default language dto.
    /// </summary>
    /// <returns>Language Dto.</returns>
    LanguageDto? GetDefaultLanguage();

    /// <summary>
    /// Gets the default persona.
    /// </summary>
    /// <returns>Persona Dto.</returns>
    PersonaDto GetDefaultPersona();

    /// <summary>
    /// Executes a SQL query and returns a collection of mapped objects.
    /// </summary>
    /// <typeparam name="T">The type of object to map query results to</typeparam>
    /// <param name="query">The SQL query to execute</param>
    /// <param name="parameters">Collection of database parameters</param>
    /// <param name="map">Function to map DbDataReader to type T</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of mapped objects</returns>
    Task<IReadOnlyCollection<T>> SqlExecuteReaderAsync<T>(string query, 
        Collection<IDbDataParameter> parameters, 
        Func<System.Data.Common.DbDataReader, T> map, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes a SQL non-query command (INSERT, UPDATE, DELETE).
    /// </summary>
    /// <param name="query">The SQL non-query command to execute</param>
    /// <param name="parameters">Collection of database parameters</param>
    void SqlExecuteNonQuery(string query, 
        Collection<IDbDataParameter> parameters);

    /// <summary>
    /// Executes a SQL scalar command and returns the first column of the first row.
    /// </summary>
    /// <typeparam name="T">The type to cast the result to</typeparam>
    /// <param name="query">The SQL scalar command to execute</param>
    /// <param name="parameters">Collection of database parameters</param>
    /// <returns>The scalar value cast to type T</returns>
    T SqlExecuteScalar<T>(string query, 
        Collection<IDbDataParameter> parameters);

    /// <summary>
    /// Gets the entity definition for a given type T.
    /// </summary>
    /// <typeparam name="T">Type of entity.</typeparam>
    /// <returns>Entity definition containing metadata about the entity type</returns>
    EntityDefinitionDto GetEntityDefinition<T>()
        where T : class, IBusinessObject;

    /// <summary>
    /// Saves all changes made in this context to the underlying database.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> 
    /// to observe while waiting for the task to complete.</param>
    /// <exception cref="OperationCanceledException" />
    /// <returns>Task</returns>
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
}
