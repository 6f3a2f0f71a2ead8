using System.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data;

public class WasteDocumentTreatmentRepository : BaseRepository<WasteDocumentTreatment>, IWasteDocumentTreatmentRepository
{
    public WasteDocumentTreatmentRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }

    /// <summary>
    /// Joins the caller's transaction so treatments are removed only if the whole version delete
    /// commits; no matching rows is fine.
    /// </summary>
    public async Task DeleteForWasteDocumentVersion(int wasteDocumentVersionId, SqlTransaction transaction)
    {
        await transaction.Connection.ExecuteAsync(@"
            DELETE FROM WasteDocumentTreatment
            WHERE WasteDocumentVersionId = @WasteDocumentVersionId
        ", new { WasteDocumentVersionId = wasteDocumentVersionId }, transaction);
    }
}
