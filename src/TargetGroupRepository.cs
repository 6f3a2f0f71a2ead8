/*
 * Gives TargetGroup the generic base repository's data access unchanged, passing the injected
 * database settings to the base class.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data;

public class TargetGroupRepository : BaseRepository<TargetGroup>, ITargetGroupRepository
{
    public TargetGroupRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }
}
