/*
 * Reads, writes, deletes and searches waste synonyms together with their links to nodes and waste
 * items, which are stored in the NodeWasteSynonym and WasteItemSynonym tables. Create and update
 * first write the synonym row through the base repository. They then write the link rows through
 * the two injected link repositories, all in one SQL transaction that is passed to each call.
 * After commit, both reload the result through GetWasteSynonym, so callers get the stored links
 * rather than the DTO they sent. Update and delete remove link rows with inline SQL on the same
 * connection and transaction.
 */
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.QueryResults;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Dapper;
using System.Data.SqlClient;
using System.Transactions;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteSynonymRepository : BaseRepository<WasteSynonym>, IWasteSynonymRepository
    {
        readonly INodeRepository _nodeRepository;
        readonly INodeWasteSynonymRepository _nodeWasteSynonymRepository;
        readonly IWasteItemSynonymRepository _wasteItemSynonymRepository;

        public WasteSynonymRepository(INodeRepository nodeRepository,
                                                INodeWasteSynonymRepository nodeWasteSynonymRepository,
                                                IWasteItemSynonymRepository wasteItemSynonymRepository,
                                                IOptions<DatabaseSettings> databaseSettings)
            :base(databaseSettings)
        {
            _nodeRepository = nodeRepository;
            _nodeWasteSynonymRepository = nodeWasteSynonymRepository;
            _wasteItemSynonymRepository = wasteItemSynonymRepository;
        }

        /// <summary>
        /// Returns one synonym with its distinct nodes and waste items; if no synonym has this id
        /// the query yields no rows and Single throws InvalidOperationException.
        /// </summary>
        public async Task<WasteSynonymDto> GetWasteSynonym(int id)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                // The two independent LEFT JOIN chains multiply rows: a synonym with 2 nodes and 3
                // waste items comes back as 6 rows, and one with no links comes back as a single
                // row with null node and item columns.
                var sql = 
                @"
            SELECT ws.*, n.*, wi.*
            FROM
                WasteSynonym ws
                LEFT OUTER JOIN NodeWasteSynonym nws ON ws.Id = nws.WasteSynonymId
                LEFT OUTER JOIN Node n ON nws.NodeId = n.Id
                LEFT OUTER JOIN WasteItemSynonym wis ON ws.Id = wis.WasteSynonymId
                LEFT OUTER JOIN WasteItem wi ON wis.WasteItemId = wi.Id
            WHERE
                ws.Id = @WasteSynonymId
        ";

                // By default Dapper splits each row into the three objects at their Id columns; a
                // part whose columns are null arrives as null, hence the nullable parameters.
                Func<WasteSynonym, Node?, WasteItem?, WasteSynonymQueryResult> multiMapFunc = (WasteSynonym wasteSynonym, Node? node, WasteItem? wasteItem) =>
                {
                    return new WasteSynonymQueryResult(wasteSynonym) { Node = node, WasteItem = wasteItem };
                };

                // All rows share ws.Id, so grouping gives one group, and its first row supplies
                // the synonym fields.
                var results = (await cn.QueryAsync(sql, multiMapFunc, new { WasteSynonymId = id })).GroupBy(x => x.Id).Select(g => {
                    var ws = new WasteSynonymDto(g.First());

                    // Grouping by node id removes the repeats caused by the waste item join, so
                    // the 6-row example yields 2 nodes; a null node becomes new Node() and is kept
                    // only if its Id is above zero.
                    ws.Nodes.AddRange(g.Select(x => x.Node).GroupBy(x => x?.Id).Select(x => new NodeDto(x.First() ?? new Node()))
                                                          .Where(x => x.Id > 0));

                    // Waste items get the same deduplication, giving 3 in the example; the second
                    // WasteItemDto argument is passed as null.
                    ws.WasteItems.AddRange(g.Select(x => x.WasteItem).GroupBy(x => x?.Id).Select(x => new WasteItemDto(x.First() ?? new WasteItem(), null))
                                                          .Where(x => x.Id > 0));

                    return ws;
                });

                return results.Single();
            }
        }

        /// <summary>
        /// Inserts the synonym and one link row per listed node and waste item; none of the rows
        /// are kept unless every insert succeeds.
        /// </summary>
        public async Task<WasteSynonymDto> CreateWasteSynonym(WasteSynonymDto wasteSynonym)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                // The cast gives the base and link repository calls a SqlTransaction; it throws
                // InvalidCastException if the provider returns another transaction type.
                using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
                try
                {
                    // Link rows are written after this insert because they need the new synonym Id
                    // from its result.
                    var synonym = await CreateAsync(wasteSynonym, transaction);

                    foreach(var node in wasteSynonym.Nodes)
                    {
                        // Only node.Id is read from each node, and a repeated Id produces a
                        // repeated insert.
                        await _nodeWasteSynonymRepository.CreateAsync(new NodeWasteSynonym() { NodeId = node.Id, WasteSynonymId = synonym.Id }, transaction);
                    }

                    foreach (var wasteItem in wasteSynonym.WasteItems)
                    {
                        await _wasteItemSynonymRepository.CreateAsync(new WasteItemSynonym() { WasteItemId = wasteItem.Id, WasteSynonymId = synonym.Id }, transaction);
                    }

                    await transaction.CommitAsync();

                    // This runs after commit, so the reload sees the committed rows.
                    return await GetWasteSynonym(synonym.Id);
                }
                catch
                {
                    // A committed transaction has no connection left and is not rolled back.
                    if (transaction.Connection != null)
                        await transaction.RollbackAsync();
                    throw;
                }
            }            
        }

        /// <summary>
        /// Overwrites the synonym row and replaces its link sets with exactly the nodes and waste
        /// items in the DTO, all in one transaction.
        /// </summary>
        public async Task<WasteSynonymDto> UpdateWasteSynonym(WasteSynonymDto wasteSynonym)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();

                using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
                try
                {
                    var synonym = await UpdateAsync(wasteSynonym, transaction);

                    var sqlDeleteAllNodeWasteSynonymForSynonym =
                        @"
            DELETE FROM NodeWasteSynonym
            WHERE WasteSynonymId = @WasteSynonymId
        ";

                    // Every existing node link is deleted before the listed ones are inserted. An
                    // empty Nodes list therefore leaves the synonym with no node links, and a node
                    // that stays linked is re-inserted rather than left in place.
                    await cn.ExecuteAsync(sqlDeleteAllNodeWasteSynonymForSynonym, new { WasteSynonymId = synonym.Id }, transaction);

                    foreach (var node in wasteSynonym.Nodes)
                    {
                        await _nodeWasteSynonymRepository.CreateAsync(new NodeWasteSynonym() { NodeId = node.Id, WasteSynonymId = synonym.Id }, transaction);
                    }

                    var sqlDeleteAllWasteItemSynonymForSynonym =
                        @"
            DELETE FROM WasteItemSynonym
            WHERE WasteSynonymId = @WasteSynonymId
        ";
                    // Waste item links are replaced the same way; a failure here also rolls back
                    // the node link changes.
                    await cn.ExecuteAsync(sqlDeleteAllWasteItemSynonymForSynonym, new { WasteSynonymId = synonym.Id }, transaction);

                    foreach(var wasteItem in wasteSynonym.WasteItems)
                    {
                        await _wasteItemSynonymRepository.CreateAsync(new WasteItemSynonym() { WasteItemId = wasteItem.Id, WasteSynonymId = synonym.Id }, transaction);
                    }

                    await transaction.CommitAsync();

                    return await GetWasteSynonym(synonym.Id);
                }
                catch
                {
                    // A committed transaction has no connection left and is not rolled back.
                    if (transaction.Connection != null)
                        await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes a synonym. With deleteRelations, its node and waste item link rows are deleted
        /// first, all in one transaction; otherwise only the synonym row is deleted and the link
        /// rows are left as they are.
        /// </summary>
        public async Task DeleteWasteSynonym(int id, bool deleteRelations = false)
        {
            if (deleteRelations)
            {
                using (var cn = Connection)
                {
                    await cn.OpenAsync();

                    using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
                    try
                    {
                        var sqlDeleteAllNodeWasteSynonymForSynonym =
                            @"
            DELETE FROM NodeWasteSynonym
            WHERE WasteSynonymId = @WasteSynonymId
        ";

                        await cn.ExecuteAsync(sqlDeleteAllNodeWasteSynonymForSynonym, new { WasteSynonymId = id }, transaction);

                        var sqlDeleteAllWasteItemSynonymForSynonym =
                            @"
            DELETE FROM WasteItemSynonym
            WHERE WasteSynonymId = @WasteSynonymId
        ";

                        await cn.ExecuteAsync(sqlDeleteAllWasteItemSynonymForSynonym, new { WasteSynonymId = id }, transaction);

                        // The synonym row goes last, after the rows that refer to it by
                        // WasteSynonymId.
                        await DeleteAsync(id, transaction);

                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            }
            else
            {
                using (var cn = Connection)
                {
                    await cn.OpenAsync();
                    await DeleteAsync(id);
                }
            }
        }

        /// <summary>
        /// Matches synonym text with LIKE, where * in the input acts as the % wildcard. For
        /// example, 'glas*' finds every synonym starting with 'glas', while input without wildcards
        /// must match the whole text; % and _ typed by the caller also act as wildcards, and a null
        /// searchString throws at Replace.
        /// </summary>
        public async Task<IEnumerable<WasteSynonymDto>> SearchWasteSynonyms(string searchString)
        {
            using (var cn = Connection)
            {
                await cn.OpenAsync();
                searchString = searchString.Replace("*", "%");

                // Finnish_Swedish_CI_AS ordering ignores case and sorts å, ä and ö after z.
                var sql =
                @"
            SELECT
                ws.*
            FROM
                WasteSynonym ws
            WHERE
                ws.Synonym LIKE @SearchString
            ORDER BY ws.Synonym COLLATE Finnish_Swedish_CI_AS
        ";

                // Only synonym columns are read, so these DTOs carry no node or waste item links;
                // Dapper buffers rows by default, so the lazy Select can run after the connection
                // is disposed.
                return (await cn.QueryAsync<WasteSynonym>(sql, new { SearchString = searchString })).Select(x => new WasteSynonymDto(x));
            }
        }
    }
}
