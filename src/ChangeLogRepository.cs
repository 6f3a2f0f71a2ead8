/*
 * Repository for ChangeLog rows that adds nothing to BaseRepository, so it offers only the
 * inherited get, create, update and delete by key, using the configured database settings.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// ChangeLog-taulun tietokantamethodit
    /// </summary>
    public class ChangeLogRepository : BaseRepository<ChangeLog>, IChangeLogRepository
    {
        public ChangeLogRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
        }
    }
}
