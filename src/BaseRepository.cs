/*
 * Generic data access for one table type: each call gets a fresh SqlConnection built from the
 * configured connection string, and Dapper.Contrib maps T to its table for get, insert, update and
 * delete by key. The write methods take an optional SqlTransaction; when it is given they run on
 * its connection and leave it open for the caller to commit or roll back, otherwise they open and
 * dispose their own connection. The shorter overloads just pass a null transaction.
 */
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System.Data.SqlClient;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// Yleiset tietokantarepositorion metodit ja yhteys tietokantaan
    /// </summary>
    /// <typeparam name="T">Tietokantataulu</typeparam>
    public class BaseRepository<T> : IBaseRepository<T> where T : class
    {
        private readonly DatabaseSettings _databaseSettings;

        protected BaseRepository(IOptions<DatabaseSettings> databaseSettings)
        {
            _databaseSettings = databaseSettings.Value;
        }

        /// <summary>
        /// Yhteys tietokantaan
        /// </summary>
        protected SqlConnection Connection
        {
            // Returns a new, unopened connection on every read, so callers must open it and
            // dispose it themselves, as each method here does with await using or in finally.
            get { return new SqlConnection(_databaseSettings.ConnectionString); }
        }

        public async Task<string> AliveByVersionAsync()
        {
            await using var cn = Connection;
            await cn.OpenAsync();
            // Returns the server's version text; reaching this line shows that the database
            // accepted the connection and answered a query.
            var version = await cn.ExecuteScalarAsync<string>("SELECT @@version");

            return version;
        }

        /// <summary>
        /// Hae rivi taulusta id-tunnisteen perusteella
        /// </summary>
        /// <param name="id">ID-tunniste</param>
        public virtual async Task<T> GetAsync(int id)
        {
            await using var cn = Connection;
            await cn.OpenAsync();
            var entity = await cn.GetAsync<T>(id);

            // Dapper.Contrib returns null when no row has the key, so a missing row becomes an
            // RgException with the not-found error code instead of a null result.
            if (entity is not null) return entity;

            throw new RgException("Not found", Contracts.Constants.Errors.ErrEntityNotFoundWithId);
        }

        /// <summary>
        /// Lisää uusi rivi tauluun
        /// </summary>
        /// <param name="entity">Rivin tiedot</param>
        public virtual async Task<T> CreateAsync(T entity)
        {
            // Passing null makes the call open and dispose its own connection.
            return await CreateAsync(entity, null);
        }

        /// <summary>
        /// Lisää uusi rivi tauluun
        /// </summary>
        /// <param name="entity">Rivin tiedot</param>
        /// <param name="transaction">SQL-kyselyn transaktio</param>
        public virtual async Task<T> CreateAsync(T entity, SqlTransaction transaction)
        {
            SqlConnection? cn;
            if (transaction is not null && transaction.Connection is not null)
            {
                // Reuses the caller's open connection so the insert joins the caller's
                // transaction.
                cn = transaction.Connection;
            }
            else
            {
                cn = Connection;
                await cn.OpenAsync();
            }

            try
            {
                // InsertAsync returns the new key, and the row is read back inside the same
                // transaction so that values set by the database, such as defaults, appear in the
                // returned entity.
                var id = await cn.InsertAsync<T>(entity, transaction);
                entity = await cn.GetAsync<T>(id, transaction);
            }
            finally
            {
                // The connection is disposed only when no transaction was passed; a caller's
                // transaction keeps its connection until the caller commits or rolls back.
                if (transaction is null)
                {
                    await cn.DisposeAsync();
                }
            }

            return entity;
        }

        /// <summary>
        /// Poista yksittäinen rivi tietokannasta
        /// </summary>
        /// <param name="id">Poistettavan rivin ID-tunniste</param>
        public virtual async Task DeleteAsync(int id)
        {
            await DeleteAsync(id, null);
        }

        /// <summary>
        /// Poista yksittäinen rivi tietokannasta
        /// </summary>
        /// <param name="id">Poistettavan rivin ID-tunniste</param>
        /// <param name="transaction">SQL-kyselyn transaktio</param>
        public virtual async Task DeleteAsync(int id, SqlTransaction transaction)
        {
            SqlConnection? cn;
            if (transaction is not null && transaction.Connection is not null)
            {
                cn = transaction.Connection;
            }
            else
            {
                cn = Connection;
                await cn.OpenAsync();
            }

            try
            {
                // The row is loaded first because Dapper.Contrib deletes by entity, using its key.
                var entity = await cn.GetAsync<T>(id, transaction);
                await cn.DeleteAsync(entity, transaction);
            }
            finally
            {
                if (transaction is null)
                {
                    await cn.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Päivitä taulun olemassaoleva rivi tauluun
        /// </summary>
        /// <param name="entity">Rivin tiedot</param>
        public virtual async Task<T> UpdateAsync(T entity)
        {
            return await UpdateAsync(entity, null);
        }

        /// <summary>
        /// Päivitä taulun olemassaoleva rivi tauluun
        /// </summary>
        /// <param name="entity">Rivin tiedot</param>
        /// <param name="transaction">SQL-kyselyn transaktio</param>
        public virtual async Task<T> UpdateAsync(T entity, SqlTransaction transaction)
        {
            SqlConnection? cn;
            if (transaction is not null && transaction.Connection is not null)
            {
                cn = transaction.Connection;
            }
            else
            {
                cn = Connection;
                await cn.OpenAsync();
            }

            try
            {
                // The entity is written as given and returned without being reloaded, so any
                // changes the database makes to the row are not reflected.
                await cn.UpdateAsync<T>(entity, transaction);
            }
            finally
            {
                if (transaction is null)
                {
                    await cn.DisposeAsync();
                }
            }

            return entity;
        }
    }
}
