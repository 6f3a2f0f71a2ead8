/*
 * Repository for Media rows that adds nothing to BaseRepository, so only the inherited key-based
 * get, create, update and delete are available.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// Media-taulun tietokantamethodit
    /// </summary>
    public class MediaRepository : BaseRepository<Media>, IMediaRepository
    {
        public MediaRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
        }
    }
}
