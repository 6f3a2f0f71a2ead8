/*
 * Repository for WasteItemNode rows that adds one operation to BaseRepository: removing every row
 * linked to a given node inside a transaction the caller supplies.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteItemNodeRepository : BaseRepository<WasteItemNode>, IWasteItemNodeRepository
    {
        public WasteItemNodeRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
        }

        public async Task DeleteForNode(int nodeId, SqlTransaction transaction)
        {
            // Uses the transaction's own connection and passes the transaction to Dapper, so the
            // delete commits or rolls back with the caller's other work; a node with no rows
            // simply deletes nothing.
            await transaction.Connection.ExecuteAsync(@"
            DELETE FROM WasteItemNode
            WHERE NodeId = @NodeId
        ", new
            {
                NodeId = nodeId
            }, transaction);
            
        }
    }
}
