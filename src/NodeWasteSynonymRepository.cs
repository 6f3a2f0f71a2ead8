/*
 * Clears a node's NodeWasteSynonym rows as one step of a caller-managed transaction, with
 * everything else inherited from the generic base repository.
 */
using System.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data;

public class NodeWasteSynonymRepository : BaseRepository<NodeWasteSynonym>, INodeWasteSynonymRepository
{
    public NodeWasteSynonymRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }

    public async Task DeleteForNode(int nodeId, SqlTransaction transaction)
    {
        // The caller must pass a transaction whose connection is open; the delete joins it, and
        // the affected-row count is discarded.
        await transaction.Connection.ExecuteAsync(@"
            DELETE FROM NodeWasteSynonym
            WHERE NodeId = @NodeId
        ", new { NodeId = nodeId }, transaction);
    }
}
