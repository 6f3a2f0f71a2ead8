/*
 * Ties the SearchTermLog entity to the generic base repository without adding queries of its own;
 * the database settings go straight to the base constructor.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data;

public class SearchTermLogRepository : BaseRepository<SearchTermLog>, ISearchTermLogRepository
{
    public SearchTermLogRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }
}
