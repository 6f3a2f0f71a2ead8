/*
 * Repository for the link rows between instructions and target groups that adds nothing to
 * BaseRepository; the instruction repository calls its transactional CreateAsync to store each
 * link inside its own transaction.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// DisposalInstructionTargetGroup-taulun tietokantamethodit
    /// </summary>
    public class DisposalInstructionTargetGroupRepository :
        BaseRepository<DisposalInstructionTargetGroup>, IDisposalInstructionTargetGroupRepository
    {
        public DisposalInstructionTargetGroupRepository(IOptions<DatabaseSettings> databaseSettings) :
            base(databaseSettings)
        {
        }
    }
}
