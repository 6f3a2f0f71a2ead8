/*
 * Repository for WasteItemTargetGroup rows that adds nothing to BaseRepository; it only passes the
 * injected database settings to the base constructor.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteItemTargetGroupRepository : BaseRepository<WasteItemTargetGroup>, IWasteItemTargetGroupRepository
    {
        public WasteItemTargetGroupRepository(IOptions<DatabaseSettings> databaseSettings) 
            : base(databaseSettings)
        {
        }
    }
}
