/*
 * Repository for WasteItemSynonym rows that adds no members to BaseRepository;
 * WasteSynonymRepository uses it to insert the links between synonyms and waste items.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteItemSynonymRepository : BaseRepository<WasteItemSynonym>, IWasteItemSynonymRepository
    {
        public WasteItemSynonymRepository(IOptions<DatabaseSettings> databaseSettings) 
            : base(databaseSettings)
        {
        }
    }
}
