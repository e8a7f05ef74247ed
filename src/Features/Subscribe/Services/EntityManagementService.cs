/*
 * Wraps the platform's unit of work and repositories so the subscriber has one place to read,
 * create and delete entities and to run raw SQL. A single unit of work is created lazily on first
 * use and shared by every call until SaveChangesAsync saves it and drops it, so the next call
 * starts a fresh one. Entity reads can come from locally tracked entities before the database. The
 * SQL helpers run either through the unit of work's data provider or, for reads, over a separate
 * connection. CreateEntity fills natural keys, system properties and a new ContentManager before
 * inserting.
 */
using Jalnotec.Common.Logging;
using Jalnotec.Core.ApplicationDictionary;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Dependency;
using Jalnotec.Core.Interfaces.Providers;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Data.Extensions;
using Jalnotec.Data.Repositories.Interfaces;
using Jalnotec.Pim.B2B.Subscriber.Extensions;
using Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services.Interfaces;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Services
{
    /// <summary>
    /// Service for managing entities.
    /// </summary>
    internal class EntityManagementService : IEntityManagementService
    {
        private IUnitOfWorkFactory unitOfWorkFactory;
        private IEntityDefinitionProvider entityDefinitionProvider;
        /// <summary>
        /// Cached unit of work: null until first access, and null again after SaveChangesAsync.
        /// </summary>
        private IUnitOfWork unitOfWork;
        /// <summary>
        /// Guards creation and reset of unitOfWork.
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// Captured once at construction and used only by SqlExecuteReaderAsync, which opens its
        /// own connection.
        /// </summary>
        private readonly string connectionString;

		/// <summary>
		/// Natural key properties per entity type. The cache is shared by all instances and filled
		/// the first time CreateEntity runs for a type.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, PropertyInfo[]> naturalKeyDictionary = new ();

        /// <summary>
        /// Lazy-initialized Unit of Work.
        /// </summary>
        private IUnitOfWork UnitOfWork
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once a unit of work
                // exists, and the inner test stops two threads that both saw null from creating
                // two.
                if (this.unitOfWork == null)
                {
                    lock (this._lock)
                    {
                        if (this.unitOfWork == null)
                        {
                            this.unitOfWork = this.unitOfWorkFactory.GetUnitOfWork();
                        }
                    }
                }

                return this.unitOfWork;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityManagementService"/> class.
        /// </summary>
        /// <param name="unitOfWorkFactory">The unit of work factory.</param>
        /// <param name="entityDefinitionProvider">The entity definition provider.</param>
        public EntityManagementService(
            IUnitOfWorkFactory unitOfWorkFactory,
            IEntityDefinitionProvider entityDefinitionProvider)
        {
            this.unitOfWorkFactory = unitOfWorkFactory;
            this.entityDefinitionProvider = entityDefinitionProvider;
            this._lock = new object();
            this.connectionString = ConnectionStringProvider.Current.ConnectionString;
        }

        /// <summary>
        /// Get an entity by its Guid.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="id">The entity's Guid id.</param>
        /// <returns>The requested entity.</returns>
        public T GetEntity<T>(Guid id) where T : class, IBusinessObject
        {
            var repository = this.UnitOfWork.GetRepository<T>();

            return repository.Get(id);
        }

        /// <summary>
        /// Get an entity using its natural keys.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="naturalKeys">The entity's natural keys in order.</param>
        /// <returns>The requested entity.</returns>
        public T GetEntity<T>(params object[] naturalKeys) where T : class, IBusinessObject
        {
            var repository = this.UnitOfWork.GetRepository<T>();

            // The keys are passed to the repository as given, so their order must match the type's
            // natural key order.
            return (T)repository.GetByNaturalKeyAsBusinessObject(naturalKeys);
        }

        /// <summary>
        /// Get entities usings their natural keys.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="listOfNaturalKeys">A list of natural key lists.</param>
        /// <returns>The requested entities.</returns>
        public IEnumerable<T> GetEntities<T>(List<List<object>> listOfNaturalKeys) where T : class, IBusinessObject
        {
            var repository = this.UnitOfWork.GetRepository<T>();

            // ToList runs the lookup here and returns a materialized list rather than a deferred
            // query.
            return repository.GetCollectionByNaturalKeysAsBusinessObject(listOfNaturalKeys).Cast<T>().ToList();
        }

        /// <summary>
        /// Gets the entities.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="condition">The condition.</param>
        /// <returns>IQueryable&lt;T&gt;.</returns>
        public IQueryable<T> GetEntities<T>(Expression<Func<T, bool>> condition = null) where T : class, IBusinessObject
        {
            var repo = this.UnitOfWork.GetRepository<T>();
            // A null condition matches every row.
            var query = condition ?? (x => true);
            var localData = repo.GetTableLocal().Where(query);

            // Locally tracked entities are checked first. If at least one matches, only those
            // local matches are returned and the database is not queried; otherwise the condition
            // runs against the database table. For example, an entity created earlier in the same
            // unit of work that matches the condition makes the result come from local data alone.
            return localData.Any()
                ? localData
                : repo.GetTable().Where(query);
        }

        /// <summary>
        /// Delete an entity.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="entity">The entity.</param>
        /// <returns>A value indicating if the entity was deleted successfully.</returns>
        public bool DeleteEntity<T>(T entity) where T : class, IBusinessObject
        {
            // Any exception from the repository is logged and turned into false, so this never
            // throws and callers must check the result.
            try
            {
                var repository = this.UnitOfWork.GetRepository<T>();
                repository.DeleteAsBusinessObject(entity);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.For(this).Error("[NewPIMConnector] Error deleting entity.", ex);

                return false;
            }
        }
        /// <summary>
        /// Deletes entities in batches.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="where">The condition to filter entities to be deleted.</param>
        /// <param name="batchSize">The number of entities to delete in each batch.</param>
        public void BatchDelete<T>(Expression<Func<T, bool>> where, int batchSize = 100) where T : class, IBusinessObject
        {
            // Example: 250 matching rows with batchSize 100 give Ceiling(2.5) = 3 batches, which
            // take positions 0–99, 100–199 and 200–249 of the Id ordering.
            var totalRecords = GetEntities(where).LongCount(); // Get total record count
            var batches = (int)Math.Ceiling((double)totalRecords / batchSize); // Calculate number of batches
            // The matches are read once, so rows deleted by an earlier batch cannot shift the
            // positions of the later ones.
            var entities = GetEntities(where).ToList().AsQueryable();

            for (var i = 0; i < batches; i++)
            {
                var parameter = Expression.Parameter(typeof(T), "x");
                // The ordering key is built as an expression tree over IBusinessObject.Id so it
                // can be used as a query ordering for any T; Skip and Take rely on that order to
                // page through the rows.
                foreach (var entity in entities.OrderBy(Expression.Lambda<Func<T, Guid>>(Expression.Property(parameter, typeof(IBusinessObject).GetMethod("get_Id")), parameter)).Skip(i * batchSize).Take(batchSize).ToArray())
                {
                    // Each delete goes through DeleteEntity, so a failing row is logged and
                    // skipped rather than stopping the batch.
                    DeleteEntity(entity);
                }
            }
        }

        /// <summary>
        /// Create an entity.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="naturalKeys">The entity's natural keys in order.</param>
        /// <returns>The entity.</returns>
        public T CreateEntity<T>(params object[] naturalKeys) where T : class, IBusinessObject
        {
            var repository = this.UnitOfWork.GetRepository<T>();
            var entity = (T)repository.CreateAsBusinessObject();

            // Natural keys, system properties and the content manager are all set before
            // InsertAsBusinessObject adds the entity to the repository; nothing is saved until
            // SaveChangesAsync.
            SetNaturalKeyProperties(entity, naturalKeys);
            entity.AddSystemProperties(true);
            SetContentManagerProperty(entity);

            repository.InsertAsBusinessObject(entity);

            return entity;
        }

        /// <summary>
        /// Determine if an entity exists satisfying the given condition.
        /// </summary>
        /// <typeparam name="T">Type of entity.</typeparam>
        /// <param name="condition">The condition.</param>
        /// <returns>A boolean representing true if an entity exists that matches the condition or false if no entity matches the condition.</returns>
        public async Task<bool> IsExistedAsync<T>(Expression<Func<T, bool>> condition) where T : class, IBusinessObject
        {
            var repository = this.UnitOfWork.GetRepository<T>();
            var table = repository.GetTable();
            // Unlike GetEntities, this always queries the database table and does not look at
            // locally tracked entities.
            return await table.AnyAsync(condition);
        }

        /// <summary>
        /// Get Default Language
        /// </summary>
        /// <returns>Default Language</returns>
        public LanguageDto GetDefaultLanguage()
        {
            var repository = this.UnitOfWork.GetTypedRepository<ILanguageRepository>();

            // Returns the repository's cached default rather than querying each time.
            return repository.GetCachedDefault();
        }

        /// <summary>
        /// Get Default Persona
        /// </summary>
        /// <returns>Default Persona</returns>
        public PersonaDto GetDefaultPersona()
        {
            var repository = this.UnitOfWork.GetTypedRepository<IPersonaRepository>();

            return repository.GetCachedDefault();
        }

        /// <summary>
        /// Executes a SQL SELECT query with required parameters.
        /// </summary>
        /// <typeparam name="T">The type of object to be returned.</typeparam>
        /// <param name="query">A SQL SELECT.</param>
        /// <param name="parameters">A collection of parameters.</param>
        /// <param name="map">A map function that transforms a database record (DbDataReader) into a sequence of items.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<IReadOnlyCollection<T>> SqlExecuteReaderAsync<T>(
            string query, 
            Collection<IDbDataParameter> parameters, 
            Func<DbDataReader, T> map,
            CancellationToken cancellationToken = default)
        {
            // Blank or null queries are rejected before any connection is opened. The parameters
            // collection must be non-null because it is enumerated below.
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("Query cannot be null or empty.", nameof(query));
            }

            var entities = new List<T>();

            // A new SqlConnection is opened from the connection string captured at construction,
            // separate from the unit of work, and is disposed when the read finishes.
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                await connection.OpenAsync(cancellationToken);

                using (var cmd = new System.Data.SqlClient.SqlCommand
                {
                    CommandType = System.Data.CommandType.Text,
                    Connection = connection,
                    CommandText = query,
                    CommandTimeout = 300 // 5 minutes
                })
                {
                    foreach (var parameter in parameters)
                    {
                        _ = cmd.Parameters.Add(parameter);
                    }

                    using (var result = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await result.ReadAsync(cancellationToken))
                        {
                            // Cancellation is checked for each row as well as by ReadAsync, and
                            // map is called once per row with the reader positioned on that row.
                            cancellationToken.ThrowIfCancellationRequested();
                            entities.Add(map.Invoke(result));
                        }
                    }
                }
            }

            // Returns an empty list when the query yields no rows.
            return entities;
        }

        /// <summary>
        /// Executes a SQL query with required parameters without returning any result. Use this function to execute INSERT/UPDATE/DELETE commands.
        /// </summary>
        /// <param name="query">A SQL command.</param>
        /// <param name="parameters">A collection of parameters.</param>
        public void SqlExecuteNonQuery(string query, Collection<IDbDataParameter> parameters)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("Query cannot be null or empty.", nameof(query));
            }

            // Runs through the unit of work's data provider with a 90-second timeout, unlike the
            // reader, which uses its own connection and 300 seconds.
            UnitOfWork.DataProvider.SqlExecuteNonQuery(query, parameters, 90, true);
        }

        /// <summary>
        /// Executes a SQL SELECT query and returns the first column of the first row in the result set returned by the query. Use this function to return count/average of a parameter.
        /// </summary>
        /// <typeparam name="T">The type of object to be returned.</typeparam>
        /// <param name="query">A SQL SELECT.</param>
        /// <param name="parameters">A collection of parameters.</param>
        public T? SqlExecuteScalar<T>(string query, Collection<IDbDataParameter> parameters)
        {
            // Unlike SqlExecuteNonQuery, the query text is not checked here before it is passed
            // on.
            return UnitOfWork.DataProvider.SqlExecuteScalar<T>(query, parameters, 90);
        }

        /// <summary>
        /// Get an entity definition by name.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <returns>The requested entity.</returns>
        public EntityDefinitionDto GetEntityDefinition<T>() where T : class, IBusinessObject
        {
            // Looks the definition up by the type's short name, as seen by the ISC_Admin role.
            return this.entityDefinitionProvider.GetByNameForRoles(typeof(T).Name, new List<string> { "ISC_Admin" });
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // The reset below runs only after a successful save. If SaveAsync throws, the same
            // unit of work stays cached for the next call.
            await UnitOfWork.SaveAsync(cancellationToken);
			lock (this._lock)
			{
				// Dropping the saved unit of work makes the next UnitOfWork access ask the factory
				// for a new one.
				this.unitOfWork = null;
			}
		}

        /// <summary>
        /// Sets the natural key properties of an entity.
        /// </summary>
        /// <typeparam name="T">Type of entity.</typeparam>
        /// <param name="entity">The entity.</param>
        /// <param name="naturalKeys">Natural keys.</param>
        private static void SetNaturalKeyProperties<T>(T entity, params object[] naturalKeys) where T : class, IBusinessObject
        {
			Type entityType = typeof(T);

			// The reflection result is cached per type, so later creations of the same type skip
			// NaturalKeys().
			if (!naturalKeyDictionary.TryGetValue(entityType, out var naturalKeyProperties))
			{
				naturalKeyProperties = typeof(T).NaturalKeys().ToArray();
				naturalKeyDictionary[entityType] = naturalKeyProperties;
			}

			// naturalKeys must hold at least one value per natural key property, in order. Fewer
			// values throw IndexOutOfRangeException, and extra values are ignored.
			for (int i = 0; i < naturalKeyProperties.Length; i++)
			{
				naturalKeyProperties[i].SetValue(entity, naturalKeys[i]);
			}
		}

        /// <summary>
        /// Sets the content manager property of an entity.
        /// </summary>
        /// <typeparam name="T">Type of entity.</typeparam>
        /// <param name="entity">The entity.</param>
        private void SetContentManagerProperty<T>(T entity) where T : class, IBusinessObject
        {
            // The property name is matched case-insensitively. Entity types without a
            // ContentManagerId property get no ContentManager.
            var contentManagerIdProperty = typeof(T).GetProperties().FirstOrDefault(o => o.Name.EqualsIgnoreCase("ContentManagerId"));
            if (contentManagerIdProperty == null)
            {
                return;
            }

            // Every created entity with such a property gets its own new ContentManager, named
            // after the entity type and inserted into the same unit of work.
            var contentManager = CreateContentManager<T>();
            contentManagerIdProperty.SetValue(entity, contentManager.Id);
        }

        /// <summary>
        /// Creates a new content manager for a given entity type.
        /// </summary>
        /// <typeparam name="T">The type of the entity.</typeparam>
        /// <returns>The created <see cref="ContentManager"/>.</returns>
        private ContentManager CreateContentManager<T>() where T : class, IBusinessObject
        {
            var repository = this.UnitOfWork.GetRepository<ContentManager>();
            var contentManager = repository.Create();
            contentManager.Name = typeof(T).Name;
            contentManager.AddSystemProperties(true);
            repository.Insert(contentManager);

            return contentManager;
        }
    }
}
