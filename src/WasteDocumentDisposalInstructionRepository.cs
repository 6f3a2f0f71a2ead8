/*
 * Deletes the disposal-instruction rows of one waste document version within a transaction the
 * caller owns; other WasteDocumentDisposalInstruction access comes from the generic base
 * repository.
 */
using System.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data;

public class WasteDocumentDisposalInstructionRepository : BaseRepository<WasteDocumentDisposalInstruction>,
    IWasteDocumentDisposalInstructionRepository
{
    public WasteDocumentDisposalInstructionRepository(IOptions<DatabaseSettings> databaseSettings) : base(
        databaseSettings)
    {
    }

    public async Task DeleteForWasteDocumentVersion(int wasteDocumentVersionId, SqlTransaction transaction)
    {
        // Executing on transaction.Connection keeps the delete inside the caller's transaction, so
        // a later rollback restores the rows; a version with no instructions deletes nothing.
        await transaction.Connection.ExecuteAsync(@"
            DELETE FROM WasteDocumentDisposalInstruction
            WHERE WasteDocumentVersionId = @WasteDocumentVersionId
        ", new { WasteDocumentVersionId = wasteDocumentVersionId }, transaction);
    }
}
