/*
 * Repository for WasteItemDisposalInstruction records that declares no members of its own beyond
 * its constructor and the repository interface.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteItemDisposalInstructionRepository : BaseRepository<WasteItemDisposalInstruction>, IWasteItemDisposalInstructionRepository
    {
        /// <summary>
        /// Forwards the injected database settings unchanged to the base repository.
        /// </summary>
        public WasteItemDisposalInstructionRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
            
        }
    }
}
