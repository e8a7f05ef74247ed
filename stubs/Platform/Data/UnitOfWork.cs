/*
 * Stand-in of the host platform's data layer, written for this repo (not the real platform): an
 * in-memory store kept for the life of the process, and units of work over it with EF-like
 * semantics. A unit of work reads saved rows as its own copies, so its changes, inserts and
 * deletes reach the store only when SaveAsync runs; rows it deleted still show in GetTable until
 * then, and GetTableLocal shows only its inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Data.Entities;
using Jalnotec.Data.Entities.Dtos;
using Jalnotec.Data.Extensions;
using Jalnotec.Data.Repositories.Interfaces;

namespace Jalnotec.Data
{
    /// <summary>The saved rows of every entity type, shared by all units of work.</summary>
    public sealed class InMemoryStore
    {
        private readonly Dictionary<Type, Dictionary<Guid, EntityBase>> tables = new Dictionary<Type, Dictionary<Guid, EntityBase>>();

        /// <summary>Gets the lock guarding the tables.</summary>
        internal object Sync { get; } = new object();

        /// <summary>
        /// Adds rows from JSON of the form { "Language": [ { "LanguageCode": "en-us", ... } ], ... },
        /// naming entity types; a row without an Id gets a new one.
        /// </summary>
        public InMemoryStore Seed(string json)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            foreach (var table in JsonDocument.Parse(json).RootElement.EnumerateObject())
            {
                var type = typeof(EntityBase).Assembly.GetType(typeof(EntityBase).Namespace + "." + table.Name, true, true);
                foreach (var row in table.Value.EnumerateArray())
                {
                    var entity = (EntityBase)row.Deserialize(type, options);
                    entity.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
                    lock (this.Sync)
                    {
                        this.Table(type)[entity.Id] = entity;
                    }
                }
            }

            return this;
        }

        /// <summary>Gets the table of a type; call under Sync.</summary>
        internal Dictionary<Guid, EntityBase> Table(Type type)
        {
            if (!this.tables.TryGetValue(type, out var table))
            {
                this.tables[type] = table = new Dictionary<Guid, EntityBase>();
            }

            return table;
        }

        /// <summary>Copies the current rows of a type.</summary>
        internal List<T> Snapshot<T>()
        {
            lock (this.Sync)
            {
                return this.Table(typeof(T)).Values.Cast<T>().ToList();
            }
        }
    }

    /// <summary>Gives units of work over one store.</summary>
    public class UnitOfWorkFactory : IUnitOfWorkFactory
    {
        private readonly InMemoryStore store;

        /// <summary>Initializes a new instance.</summary>
        public UnitOfWorkFactory(InMemoryStore store)
        {
            this.store = store;
        }

        /// <inheritdoc />
        public IUnitOfWork GetUnitOfWork()
        {
            return new UnitOfWork(this.store);
        }
    }

    /// <summary>A unit of work over the in-memory store.</summary>
    internal sealed class UnitOfWork : IUnitOfWork
    {
        private readonly InMemoryStore store;
        private readonly Dictionary<Type, IPendingChanges> repositories = new Dictionary<Type, IPendingChanges>();

        public UnitOfWork(InMemoryStore store)
        {
            this.store = store;
        }

        public IDataProvider DataProvider { get; } = new DataProvider();

        public IRepository<T> GetRepository<T>() where T : class, IBusinessObject
        {
            if (!this.repositories.TryGetValue(typeof(T), out var repository))
            {
                this.repositories[typeof(T)] = repository = new Repository<T>(this.store);
            }

            return (IRepository<T>)repository;
        }

        public T GetTypedRepository<T>() where T : class
        {
            return new DefaultsRepository(this) as T ?? throw new NotSupportedException(typeof(T).Name);
        }

        public Task SaveAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (this.store.Sync)
            {
                // All checks run before any change, so a failed save writes nothing.
                foreach (var repository in this.repositories.Values)
                {
                    repository.Check();
                }

                foreach (var repository in this.repositories.Values)
                {
                    repository.Commit();
                }
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>Pending changes of one entity type.</summary>
    internal interface IPendingChanges
    {
        void Check();

        void Commit();
    }

    /// <summary>One entity type as seen by a unit of work.</summary>
    internal sealed class Repository<T> : IRepository<T>, IPendingChanges where T : class, IBusinessObject
    {
        private readonly InMemoryStore store;
        private readonly Dictionary<Guid, T> tracked = new Dictionary<Guid, T>();
        private readonly List<T> inserted = new List<T>();
        private readonly HashSet<Guid> deleted = new HashSet<Guid>();
        private readonly PropertyInfo[] keys = typeof(T).NaturalKeys().ToArray();

        public Repository(InMemoryStore store)
        {
            this.store = store;
        }

        public IQueryable<T> GetTable()
        {
            return new AsyncQuery<T>(this.store.Snapshot<T>().Select(this.Track));
        }

        public IQueryable<T> GetTableLocal()
        {
            return new AsyncQuery<T>(this.inserted.ToList());
        }

        public T Get(Guid id)
        {
            var entity = this.inserted.FirstOrDefault(e => e.Id == id);
            if (entity != null || this.deleted.Contains(id))
            {
                return entity;
            }

            lock (this.store.Sync)
            {
                return this.store.Table(typeof(T)).TryGetValue(id, out var row) ? this.Track((T)(object)row) : null;
            }
        }

        public IBusinessObject GetByNaturalKeyAsBusinessObject(params object[] naturalKeys)
        {
            return this.Candidates().FirstOrDefault(e => this.Matches(e, naturalKeys));
        }

        public IEnumerable<IBusinessObject> GetCollectionByNaturalKeysAsBusinessObject(List<List<object>> listOfNaturalKeys)
        {
            return this.Candidates().Where(e => listOfNaturalKeys.Any(k => this.Matches(e, k))).ToList();
        }

        public T Create()
        {
            var entity = (T)Activator.CreateInstance(typeof(T));
            entity.Id = Guid.NewGuid();
            return entity;
        }

        public IBusinessObject CreateAsBusinessObject()
        {
            return this.Create();
        }

        public void Insert(T entity)
        {
            this.inserted.Add(entity);
        }

        public void InsertAsBusinessObject(IBusinessObject entity)
        {
            this.Insert((T)entity);
        }

        public void DeleteAsBusinessObject(IBusinessObject entity)
        {
            // Deleting an insert of this unit of work just drops it, as EF does.
            if (!this.inserted.Remove((T)entity))
            {
                this.deleted.Add(entity.Id);
            }
        }

        public void Check()
        {
            var table = this.store.Table(typeof(T));
            var duplicate = this.inserted.GroupBy(e => e.Id).FirstOrDefault(g => g.Count() > 1 || (table.ContainsKey(g.Key) && !this.deleted.Contains(g.Key)));
            if (duplicate != null)
            {
                throw new InvalidOperationException($"Cannot insert duplicate key {duplicate.Key} into {typeof(T).Name}.");
            }
        }

        public void Commit()
        {
            var table = this.store.Table(typeof(T));
            foreach (var id in this.deleted)
            {
                table.Remove(id);
                this.tracked.Remove(id);
            }

            foreach (var entity in this.tracked.Values.Where(e => table.ContainsKey(e.Id)).Concat(this.inserted))
            {
                table[entity.Id] = (EntityBase)(object)entity;
                this.tracked[entity.Id] = entity;
            }

            this.deleted.Clear();
            this.inserted.Clear();
        }

        /// <summary>Gives this unit of work's copy of a saved row.</summary>
        private T Track(T row)
        {
            if (!this.tracked.TryGetValue(row.Id, out var entity))
            {
                this.tracked[row.Id] = entity = (T)(object)((EntityBase)(object)row).Clone();
            }

            return entity;
        }

        /// <summary>Inserts and saved rows, less those deleted here.</summary>
        private IEnumerable<T> Candidates()
        {
            return this.inserted.ToList().Concat(this.GetTable().Where(e => !this.deleted.Contains(e.Id)));
        }

        /// <summary>Compares natural keys in order; strings ignore case, as SQL Server does.</summary>
        private bool Matches(T entity, IList<object> naturalKeys)
        {
            return Enumerable.Range(0, this.keys.Length).All(i =>
                this.keys[i].GetValue(entity) is string s && naturalKeys[i] is string t ? s.EqualsIgnoreCase(t) : Equals(this.keys[i].GetValue(entity), naturalKeys[i]));
        }
    }

    /// <summary>Language and persona repository reading the defaults from the store.</summary>
    internal sealed class DefaultsRepository : ILanguageRepository, IPersonaRepository
    {
        private readonly IUnitOfWork unitOfWork;

        public DefaultsRepository(IUnitOfWork unitOfWork)
        {
            this.unitOfWork = unitOfWork;
        }

        LanguageDto ILanguageRepository.GetCachedDefault()
        {
            var language = this.unitOfWork.GetRepository<Language>().GetTable().FirstOrDefault(l => l.IsDefault);
            return language == null ? null : new LanguageDto { Id = language.Id, LanguageCode = language.LanguageCode };
        }

        PersonaDto IPersonaRepository.GetCachedDefault()
        {
            var persona = this.unitOfWork.GetRepository<Persona>().GetTable().FirstOrDefault(p => p.IsDefault);
            return persona == null ? null : new PersonaDto { Id = persona.Id, Name = persona.Name };
        }
    }
}
