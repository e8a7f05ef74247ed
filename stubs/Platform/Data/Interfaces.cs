/*
 * Stand-in of the host platform's data interfaces, written for this repo (not the real platform):
 * business objects, unit of work, repositories, the SQL data provider and the language and persona
 * repositories with their DTOs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalnotec.Data.Entities.Dtos;

namespace Jalnotec.Core.Interfaces.Data
{
    /// <summary>An entity with an id and audit fields.</summary>
    public interface IBusinessObject
    {
        /// <summary>Gets or sets the id.</summary>
        Guid Id { get; set; }

        /// <summary>Gets or sets who created it.</summary>
        string CreatedBy { get; set; }

        /// <summary>Gets or sets when it was created.</summary>
        DateTimeOffset CreatedOn { get; set; }

        /// <summary>Gets or sets who changed it last.</summary>
        string ModifiedBy { get; set; }

        /// <summary>Gets or sets when it was changed last.</summary>
        DateTimeOffset ModifiedOn { get; set; }
    }

    /// <summary>Gives units of work.</summary>
    public interface IUnitOfWorkFactory
    {
        /// <summary>Gets a new unit of work.</summary>
        IUnitOfWork GetUnitOfWork();
    }

    /// <summary>Tracks reads, inserts and deletes until they are saved together.</summary>
    public interface IUnitOfWork
    {
        /// <summary>Gets the SQL data provider.</summary>
        IDataProvider DataProvider { get; }

        /// <summary>Gets the repository of an entity type.</summary>
        IRepository<T> GetRepository<T>() where T : class, IBusinessObject;

        /// <summary>Gets a typed repository such as ILanguageRepository.</summary>
        T GetTypedRepository<T>() where T : class;

        /// <summary>Saves the inserts, deletes and changes of this unit of work.</summary>
        Task SaveAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>The entities of one type as seen by a unit of work.</summary>
    public interface IRepository<T> where T : class, IBusinessObject
    {
        /// <summary>Queries the saved entities (deleted ones still show until saved).</summary>
        IQueryable<T> GetTable();

        /// <summary>Queries the entities inserted in this unit of work and not deleted.</summary>
        IQueryable<T> GetTableLocal();

        /// <summary>Gets an entity by id, or null.</summary>
        T Get(Guid id);

        /// <summary>Gets an entity by its natural keys in order, or null.</summary>
        IBusinessObject GetByNaturalKeyAsBusinessObject(params object[] naturalKeys);

        /// <summary>Gets the entities matching any of the natural key lists.</summary>
        IEnumerable<IBusinessObject> GetCollectionByNaturalKeysAsBusinessObject(List<List<object>> listOfNaturalKeys);

        /// <summary>Creates an entity with a new id, not yet inserted.</summary>
        T Create();

        /// <summary>Creates an entity with a new id, not yet inserted.</summary>
        IBusinessObject CreateAsBusinessObject();

        /// <summary>Inserts an entity.</summary>
        void Insert(T entity);

        /// <summary>Inserts an entity.</summary>
        void InsertAsBusinessObject(IBusinessObject entity);

        /// <summary>Marks an entity deleted.</summary>
        void DeleteAsBusinessObject(IBusinessObject entity);
    }

    /// <summary>Runs raw SQL against the host database.</summary>
    public interface IDataProvider
    {
        /// <summary>Runs a command, in a transaction when asked.</summary>
        void SqlExecuteNonQuery(string query, IEnumerable<IDbDataParameter> parameters, int timeout, bool useTransaction);

        /// <summary>Runs a query and returns the first column of the first row, or default.</summary>
        T SqlExecuteScalar<T>(string query, IEnumerable<IDbDataParameter> parameters, int timeout);
    }
}

namespace Jalnotec.Data.Entities.Dtos
{
    /// <summary>A language.</summary>
    public class LanguageDto
    {
        /// <summary>Gets or sets the id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the code, such as en-us.</summary>
        public string LanguageCode { get; set; }
    }

    /// <summary>A persona.</summary>
    public class PersonaDto
    {
        /// <summary>Gets or sets the id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the name.</summary>
        public string Name { get; set; }
    }
}

namespace Jalnotec.Data.Repositories.Interfaces
{
    /// <summary>Language repository.</summary>
    public interface ILanguageRepository
    {
        /// <summary>Gets the default language, or null.</summary>
        LanguageDto GetCachedDefault();
    }

    /// <summary>Persona repository.</summary>
    public interface IPersonaRepository
    {
        /// <summary>Gets the default persona, or null.</summary>
        PersonaDto GetCachedDefault();
    }
}
