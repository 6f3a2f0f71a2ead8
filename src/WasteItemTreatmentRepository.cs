/*
 * Repository for WasteItemTreatment rows with no members of its own; its behaviour comes from
 * BaseRepository and the injected database settings.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteItemTreatmentRepository : BaseRepository<WasteItemTreatment>, IWasteItemTreatmentRepository
    {
        public WasteItemTreatmentRepository(IOptions<DatabaseSettings> databaseSettings) 
            : base(databaseSettings)
        {
        }
    }
}
