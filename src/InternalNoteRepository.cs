/*
 * Reads and deletes InternalNote rows by the node they belong to, and fetches single notes as
 * DTOs, on top of the inherited key-based methods. Deleting by node works only inside a
 * transaction that the caller has opened and still owns.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System.Data.SqlClient;

namespace Galrodex.RecyclingGuide.Data
{
    public class InternalNoteRepository : BaseRepository<InternalNote>, IInternalNoteRepository
    {
        public InternalNoteRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
        }

        public async Task DeleteForNode(int nodeId, SqlTransaction transaction)
        {
            // Runs on the transaction's connection and does not commit, so the delete takes effect
            // only when the caller commits.
            await transaction.Connection.ExecuteAsync(@"
            DELETE FROM InternalNote
            WHERE NodeId = @NodeId
        ", new { NodeId = nodeId }, transaction);
        }

        public async Task<InternalNoteDto> GetById(int id)
        {
            // Throws RgException through GetAsync when no note has the id.
            InternalNote note = await GetAsync(id);
            return new InternalNoteDto(note);
        }

        public async Task<IEnumerable<InternalNoteDto>> GetInternalNotesForNode(int nodeId)
        {
            await using var cn = Connection;
            await cn.OpenAsync();

            // Newest notes come first.
            const string sql = @"
            SELECT intn.*
            FROM
                InternalNote intn
            WHERE
                intn.NodeId = @NodeId
            ORDER BY
                intn.SaveDate DESC
        ";

            return (await cn.QueryAsync<InternalNoteDto>(sql, new { NodeId = nodeId }))
                .Select(x => new InternalNoteDto(x));
        }
    }
}
