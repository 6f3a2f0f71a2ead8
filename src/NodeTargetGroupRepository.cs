/*
 * Deletes a node's NodeTargetGroup rows inside a caller's transaction; other data access is
 * inherited from the generic base repository.
 */
using System.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;

namespace Galrodex.RecyclingGuide.Data;

public class NodeTargetGroupRepository : BaseRepository<NodeTargetGroup>, INodeTargetGroupRepository
{
    public NodeTargetGroupRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }

    public async Task DeleteTargetGroupsForNode(int nodeId, SqlTransaction transaction)
    {
        // Using the transaction's connection makes the delete commit or roll back with the
        // caller's work; zero matching rows is not an error.
        await transaction.Connection.ExecuteAsync(@"
        DELETE FROM NodeTargetGroup
        WHERE NodeId = @NodeId
        ", new { NodeId = nodeId }, transaction);
    }
}
