/*
 * Reads and writes waste items together with their links to target groups, nodes, synonyms,
 * treatments, disposal instructions and internal notes, on top of a generic base repository. Every
 * read runs the same wide join, and GroupData folds its flat rows into one DTO per item with
 * de-duplicated child lists. Create and update save the item through the base class, rebuild link
 * rows in CreateRelations and save notes, all inside one transaction on the method's own
 * connection. Only after commit do they reload the result through GetWasteItem. Delete and
 * disconnect remove rows in a transaction, while moving items between nodes is a single update
 * statement.
 */
using Dapper;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.QueryResults;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System.Data.SqlClient;

using Microsoft.Extensions.Options;

namespace Galrodex.RecyclingGuide.Data
{
    public class WasteItemRepository : BaseRepository<WasteItem>, IWasteItemRepository
    {
        /// <summary>
        /// Child repositories used by CreateRelations and the note loops. Every call made through
        /// them passes the transaction of the calling method, so their inserts commit or roll back
        /// with the item.
        /// </summary>
        private readonly IWasteItemTargetGroupRepository _targetGroupRepository;
        private readonly IWasteItemTreatmentRepository _treatmentRepository;
        private readonly IWasteItemDisposalInstructionRepository _disposalInstructionRepository;
        private readonly IWasteItemNodeRepository _nodeRepository;
        private readonly IWasteItemSynonymRepository _itemSynonymRepository;
        private readonly IWasteSynonymRepository _synonymRepository;
        private readonly IInternalNoteRepository _internalNoteRepository;
        public WasteItemRepository(IWasteItemNodeRepository nodeRepository, IWasteItemDisposalInstructionRepository disposalInstructionRepository, IWasteItemTreatmentRepository treatmentRepository, IWasteItemTargetGroupRepository targetGroupRepository, IWasteItemSynonymRepository itemSynonymRepository, IInternalNoteRepository internalNoteRepository, IWasteSynonymRepository wasteSynonymRepository, IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
            _nodeRepository = nodeRepository;
            _disposalInstructionRepository = disposalInstructionRepository;
            _treatmentRepository = treatmentRepository;
            _targetGroupRepository = targetGroupRepository;
            _itemSynonymRepository = itemSynonymRepository;
            _internalNoteRepository = internalNoteRepository;
            _synonymRepository = wasteSynonymRepository;
        }

        /// <summary>
        /// The INNER JOINs on target group mean an item with no target-group link yields no rows at
        /// all. Each left-joined relation multiplies the row count. For example, one target group,
        /// two nodes and three synonyms give 1 × 2 × 3 = 6 rows for a single item.
        /// </summary>
        public async Task<WasteItemDto> GetWasteItem(int id)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var query = @"
            SELECT wi.*, n.*, tg.*, ws.*, wt.*, di.*, intn.*
            FROM
                WasteItem wi
                INNER JOIN WasteItemTargetGroup witg ON wi.Id = witg.WasteItemId
                INNER JOIN TargetGroup tg ON witg.TargetGroupId = tg.Id
				LEFT OUTER JOIN WasteItemSynonym wis ON wi.Id = wis.WasteItemId
				LEFT OUTER JOIN WasteSynonym ws ON wis.WasteSynonymId = ws.Id
                LEFT OUTER JOIN WasteItemNode win ON wi.Id = win.WasteItemId
                LEFT OUTER JOIN Node n ON win.NodeId = n.Id
                LEFT OUTER JOIN WasteItemTreatment wit ON wi.Id = wit.WasteItemId
                LEFT OUTER JOIN WasteTreatment wt ON wit.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteItemDisposalInstruction widi ON wi.Id = widi.WasteItemId
                LEFT OUTER JOIN DisposalInstruction di ON widi.DisposalInstructionId = di.Id
				LEFT OUTER JOIN InternalNote intn ON wi.Id = intn.WasteItemId
            WHERE
                wi.Id = @WasteItemId
        ";
            // Dapper splits each row at every Id column, its default split, into the seven objects
            // in SELECT-list order. The alias order in the SELECT must therefore match the type
            // arguments. A relation the left joins did not find can come back as null, which
            // GroupData tolerates.
            var result = await cn.QueryAsync<WasteItem, Node, TargetGroup, WasteSynonym, WasteTreatment, DisposalInstruction, InternalNote, WasteItemQueryResult>(query, (wasteItem, node, targetGroup, wasteSynonym, wasteTreatment, disposalInstruction, internalNote) =>
            {
                return new WasteItemQueryResult(wasteItem)
                {
                    Node = node,
                    TargetGroup = targetGroup,
                    WasteSynonym = wasteSynonym,
                    WasteTreatment = wasteTreatment,
                    DisposalInstruction = disposalInstruction,
                    InternalNote = internalNote,
                };
            },
            new { WasteItemId = id });
            // Single throws when no row matched, either because the id does not exist or because
            // the item has no target group. It also throws if grouping somehow gave more than one
            // item.
            return GroupData(result).Single();
        }
        /// <summary>
        /// Same join and mapping as GetWasteItem, but for several items. Dapper expands the array
        /// into one parameter per element for the IN list. Ids with no matching row are simply
        /// absent from the result rather than raising an error.
        /// </summary>
        public async Task<IEnumerable<WasteItemDto>> GetWasteItems(int[] ids)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var query = @"
            SELECT wi.*, n.*, tg.*, ws.*, wt.*, di.*, intn.*
            FROM
                WasteItem wi
                INNER JOIN WasteItemTargetGroup witg ON wi.Id = witg.WasteItemId
                INNER JOIN TargetGroup tg ON witg.TargetGroupId = tg.Id
				LEFT OUTER JOIN WasteItemSynonym wis ON wi.Id = wis.WasteItemId
				LEFT OUTER JOIN WasteSynonym ws ON wis.WasteSynonymId = ws.Id
                LEFT OUTER JOIN WasteItemNode win ON wi.Id = win.WasteItemId
                LEFT OUTER JOIN Node n ON win.NodeId = n.Id
                LEFT OUTER JOIN WasteItemTreatment wit ON wi.Id = wit.WasteItemId
                LEFT OUTER JOIN WasteTreatment wt ON wit.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteItemDisposalInstruction widi ON wi.Id = widi.WasteItemId
                LEFT OUTER JOIN DisposalInstruction di ON widi.DisposalInstructionId = di.Id
				LEFT OUTER JOIN InternalNote intn ON wi.Id = intn.WasteItemId
            WHERE
                wi.Id IN @WasteItemIds
        ";
            var result = await cn.QueryAsync<WasteItem, Node, TargetGroup, WasteSynonym, WasteTreatment, DisposalInstruction, InternalNote, WasteItemQueryResult>(query, (wasteItem, node, targetGroup, wasteSynonym, wasteTreatment, disposalInstruction, internalNote) =>
            {
                return new WasteItemQueryResult(wasteItem)
                {
                    Node = node,
                    TargetGroup = targetGroup,
                    WasteSynonym = wasteSynonym,
                    WasteTreatment = wasteTreatment,
                    DisposalInstruction = disposalInstruction,
                    InternalNote = internalNote,
                };
            },
            new { WasteItemIds = ids });
            return GroupData(result);
        }

        public async Task<IEnumerable<WasteItemDto>> SearchWasteItems(int? targetGroupId, string searchString)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            // A user's '*' wildcard becomes SQL LIKE's '%'. For example, "bat*" becomes "bat%" and
            // matches every name starting with "bat". Without a star the LIKE matches the whole
            // name only. The string must not be null, since Replace is called on it.
            searchString = searchString.Replace("*", "%");
            var query = @"
            SELECT wi.*, n.*, tg.*, ws.*, wt.*, di.*, intn.*
            FROM
                WasteItem wi
                INNER JOIN WasteItemTargetGroup witg ON wi.Id = witg.WasteItemId
                INNER JOIN TargetGroup tg ON witg.TargetGroupId = tg.Id
				LEFT OUTER JOIN WasteItemSynonym wis ON wi.Id = wis.WasteItemId
				LEFT OUTER JOIN WasteSynonym ws ON wis.WasteSynonymId = ws.Id
                LEFT OUTER JOIN WasteItemNode win ON wi.Id = win.WasteItemId
                LEFT OUTER JOIN Node n ON win.NodeId = n.Id
                LEFT OUTER JOIN WasteItemTreatment wit ON wi.Id = wit.WasteItemId
                LEFT OUTER JOIN WasteTreatment wt ON wit.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteItemDisposalInstruction widi ON wi.Id = widi.WasteItemId
                LEFT OUTER JOIN DisposalInstruction di ON widi.DisposalInstructionId = di.Id
				LEFT OUTER JOIN InternalNote intn ON wi.Id = intn.WasteItemId
            WHERE
                (@TargetGroupId IS NULL OR witg.TargetGroupId = @TargetGroupId)
                AND wi.Name LIKE @SearchString
            ORDER BY n.Name COLLATE Finnish_Swedish_CI_AS
        ";
            // A null targetGroupId disables the group filter. When a group is given, the filter
            // also drops the join rows for the item's other groups, so each returned item's
            // TargetGroups list holds only that one group.
            var result = await cn.QueryAsync<WasteItem, Node, TargetGroup, WasteSynonym, WasteTreatment, DisposalInstruction, InternalNote, WasteItemQueryResult>(query, (wasteItem, node, targetGroup, wasteSynonym, wasteTreatment, disposalInstruction, internalNote) =>
            {
                return new WasteItemQueryResult(wasteItem)
                {
                    Node = node,
                    TargetGroup = targetGroup,
                    WasteSynonym = wasteSynonym,
                    WasteTreatment = wasteTreatment,
                    DisposalInstruction = disposalInstruction,
                    InternalNote = internalNote,
                };
            },
            new { TargetGroupId = targetGroupId, SearchString= searchString });
            // LINQ GroupBy keeps keys in order of first appearance, so items come out in the order
            // of the node name on their first row.
            return GroupData(result);
        }

        public async Task<WasteItemDto> CreateWasteItem(WasteItemDto wasteItem)
        {
            using var cn = Connection;
            await cn.OpenAsync();

            // BeginTransactionAsync returns a DbTransaction. The cast is needed because
            // CreateRelations and the child repositories take a SqlTransaction.
            using var transaction = (SqlTransaction)(await cn.BeginTransactionAsync());
            try
            {
                // Slug and SaveDate are written onto the caller's DTO itself before the insert, so
                // the caller sees these values too.
                wasteItem.Slug = wasteItem.Name.ToUrified();
                wasteItem.SaveDate = DateTime.UtcNow;
                // The inserted row is returned with its generated Id, which keys every link row
                // created next.
                var newWasteItem = await base.CreateAsync(wasteItem, transaction);
                await CreateRelations(newWasteItem.Id, wasteItem.TargetGroups, wasteItem.WasteTreatments, wasteItem.DisposalInstructions, wasteItem.Nodes, wasteItem.WasteSynonyms, transaction);
                // Note Ids in the DTO are not looked at here; every note in the list is inserted
                // as a new row stamped with the saver and the current UTC time.
                foreach (var note in wasteItem.InternalNotes)
                {
                    await _internalNoteRepository.CreateAsync(new InternalNote()
                    {
                        WasteItemId = wasteItem.Id,
                        Data = note.Data,
                        SaveDate = DateTime.UtcNow,
                        SavedBy = wasteItem.SavedBy,
                    }, transaction);
                }
                await transaction.CommitAsync();
                // The reload runs only after commit because GetWasteItem opens its own connection
                // and would not see uncommitted rows. It needs at least one target group to have
                // been saved, or its Single throws.
                return await GetWasteItem(newWasteItem.Id);
            }
            catch
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaction.Connection != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Update has replace semantics for links: all link rows for the item are deleted and
        /// rebuilt from the DTO lists. Internal notes are only created or updated, so notes missing
        /// from the DTO stay in the database.
        /// </summary>
        public async Task<WasteItemDto> UpdateWasteItem(WasteItemDto wasteItem)
        {
            using var cn = Connection;
            await cn.OpenAsync();

            using var transaction = (SqlTransaction)(await cn.BeginTransactionAsync());
            try
            {
                wasteItem.Slug = wasteItem.Name.ToUrified();
                wasteItem.SaveDate = DateTime.UtcNow;
                await base.UpdateAsync(wasteItem, transaction);
                // All five link tables are cleared in one batch inside the transaction. If
                // CreateRelations then fails, the rollback restores the old links.
                await cn.ExecuteAsync(@"
            DELETE FROM WasteItemNode WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemSynonym WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemTargetGroup WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemTreatment WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemDisposalInstruction WHERE WasteItemId = @WasteItemId;
        ", new { WasteItemId = wasteItem.Id }, transaction);
                await CreateRelations(wasteItem.Id, wasteItem.TargetGroups, wasteItem.WasteTreatments, wasteItem.DisposalInstructions, wasteItem.Nodes, wasteItem.WasteSynonyms, transaction);
                foreach (var note in wasteItem.InternalNotes)
                {
                    // An Id of 0 marks a note the client has just added; any other Id overwrites
                    // the existing note row with that Id.
                    if (note.Id == 0)
                    {
                        await _internalNoteRepository.CreateAsync(new InternalNote()
                        {
                            WasteItemId = wasteItem.Id,
                            Data = note.Data,
                            SaveDate = DateTime.UtcNow,
                            SavedBy = wasteItem.SavedBy,
                        }, transaction);
                    }
                    else
                    {
                        await _internalNoteRepository.UpdateAsync(new InternalNote()
                        {
                            Id = note.Id,
                            Data = note.Data,
                            SaveDate = DateTime.UtcNow,
                            SavedBy = wasteItem.SavedBy,
                            WasteItemId = wasteItem.Id
                        }, transaction);
                    }
                }
                await transaction.CommitAsync();
                return await GetWasteItem(wasteItem.Id);
            }
            catch
            {
                // A committed transaction has no connection left and is not rolled back.
                if (transaction.Connection != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Deletes the item with its links and notes as one unit, so a failure at any step leaves
        /// everything in place.
        /// </summary>
        public async Task DeleteWasteItem(int id)
        {
            using var cn = Connection;
            await cn.OpenAsync();

            using var transaction = (SqlTransaction)(await cn.BeginTransactionAsync());
            try
            {
                await cn.ExecuteAsync(@"
            DELETE FROM WasteItemNode WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemSynonym WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemTargetGroup WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemTreatment WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemDisposalInstruction WHERE WasteItemId = @WasteItemId;
        ", new { WasteItemId = id }, transaction);

                // Link rows and notes are removed before the item row, so no row that points at
                // the item is left once the item itself is deleted.
                await cn.ExecuteAsync(@"
            DELETE FROM InternalNote WHERE WasteItemId = @WasteItemId
        ", new { WasteItemId = id }, transaction);

                await base.DeleteAsync(id, transaction);
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }

        }

        /// <summary>
        /// Turns each DTO list entry into one link row, using only the entry's Id. Entries are not
        /// de-duplicated here, so a repeated Id produces a repeated link row.
        /// </summary>
        private async Task CreateRelations(int wasteItemId, List<TargetGroupDto> targetGroups, List<WasteTreatmentDto> wasteTreatments, List<DisposalInstructionDto> disposalInstructions, List<NodeDto> nodes, List<WasteSynonymDto> synonyms, SqlTransaction transaction)
        {
            foreach (var item in targetGroups)
                await _targetGroupRepository.CreateAsync(new WasteItemTargetGroup() { WasteItemId = wasteItemId, TargetGroupId = item.Id }, transaction);

            foreach (var item in wasteTreatments)
                await _treatmentRepository.CreateAsync(new WasteItemTreatment() { WasteItemId = wasteItemId, WasteTreatmentId = item.Id }, transaction);

            foreach (var item in disposalInstructions)
                await _disposalInstructionRepository.CreateAsync(new WasteItemDisposalInstruction() { WasteItemId = wasteItemId, DisposalInstructionId = item.Id }, transaction);

            foreach (var item in nodes)
                await _nodeRepository.CreateAsync(new WasteItemNode() { WasteItemId = wasteItemId, NodeId = item.Id }, transaction);

            foreach (var item in synonyms)
            {
                var wasteSynonymId = item.Id;
                // A synonym with Id 0 does not exist yet. It is inserted first, and its new Id is
                // used for the link. For example, entries {Id 7} and {Id 0, "battery"} link the
                // existing synonym 7 and a freshly created one.
                if (wasteSynonymId == 0)
                {
                    var newSynonym = await _synonymRepository.CreateAsync(new WasteSynonym()
                    {
                        SaveDate = DateTime.UtcNow,
                        Synonym = item.Synonym,
                    }, transaction);
                    wasteSynonymId = newSynonym.Id;
                }
                await _itemSynonymRepository.CreateAsync(new WasteItemSynonym() { WasteItemId = wasteItemId, WasteSynonymId = wasteSynonymId }, transaction);
            }
        }


        /// <summary>
        /// The WHERE on win.NodeId also filters out the join rows for the item's other nodes, so
        /// each returned item's Nodes list contains only the requested node.
        /// </summary>
        public async Task<IEnumerable<WasteItemDto>> GetWasteItemsByNode(int nodeId)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var query = @"
            SELECT wi.*, n.*, tg.*, ws.*, wt.*, di.*, intn.*
            FROM
                WasteItem wi
                INNER JOIN WasteItemTargetGroup witg ON wi.Id = witg.WasteItemId
                INNER JOIN TargetGroup tg ON witg.TargetGroupId = tg.Id
				LEFT OUTER JOIN WasteItemSynonym wis ON wi.Id = wis.WasteItemId
				LEFT OUTER JOIN WasteSynonym ws ON wis.WasteSynonymId = ws.Id
                LEFT OUTER JOIN WasteItemNode win ON wi.Id = win.WasteItemId
                LEFT OUTER JOIN Node n ON win.NodeId = n.Id
                LEFT OUTER JOIN WasteItemTreatment wit ON wi.Id = wit.WasteItemId
                LEFT OUTER JOIN WasteTreatment wt ON wit.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteItemDisposalInstruction widi ON wi.Id = widi.WasteItemId
                LEFT OUTER JOIN DisposalInstruction di ON widi.DisposalInstructionId = di.Id
				LEFT OUTER JOIN InternalNote intn ON wi.Id = intn.WasteItemId
            WHERE
                win.NodeId = @NodeId
            ORDER BY n.Name COLLATE Finnish_Swedish_CI_AS
        ";
            var result = await cn.QueryAsync<WasteItem, Node, TargetGroup, WasteSynonym, WasteTreatment, DisposalInstruction, InternalNote, WasteItemQueryResult>(query, (wasteItem, node, targetGroup, wasteSynonym, wasteTreatment, disposalInstruction, internalNote) =>
            {
                return new WasteItemQueryResult(wasteItem)
                {
                    Node = node,
                    TargetGroup = targetGroup,
                    WasteSynonym = wasteSynonym,
                    WasteTreatment = wasteTreatment,
                    DisposalInstruction = disposalInstruction,
                    InternalNote = internalNote,
                };
            },
            new { NodeId = nodeId });
            return GroupData(result);
        }

        /// <summary>
        /// Only links currently pointing at fromNodeId are repointed. For example, with ids [3, 4],
        /// from 10 to 20, item 3 linked to node 10 moves to node 20. Item 4, linked only to node
        /// 11, stays unchanged but is still returned.
        /// </summary>
        public async Task<IEnumerable<WasteItemDto>> MoveWasteItems(int[] wasteItemIds, int fromNodeId, int toNodeId)
        {
            using var cn = Connection;
            await cn.OpenAsync();
            var query = @"
            UPDATE WasteItemNode
            SET NodeId = @ToNodeId
            WHERE
	            NodeId = @FromNodeId
	            AND WasteItemId IN @WasteItemIds
        ";
            // Runs as one statement without an explicit transaction. The reload that follows uses
            // GetWasteItems on the same ids.
            await cn.ExecuteAsync(query, new { WasteItemIds = wasteItemIds, FromNodeId = fromNodeId, ToNodeId = toNodeId });

            return await GetWasteItems(wasteItemIds);
        }

        /// <summary>
        /// Each inner array is a pair of waste item id and node id. For example, [[5, 12], [6, 12]]
        /// removes the links of items 5 and 6 to node 12. All the deletes commit together. A pair
        /// with fewer than two elements throws, and the whole batch is rolled back.
        /// </summary>
        public async Task DisconnectWasteItems(int[][] wasteItemIdsNodeIds)
        {
            using var cn = Connection;
            await cn.OpenAsync();

            using var transaction = (SqlTransaction)(await cn.BeginTransactionAsync());
            try
            {
                foreach (var ids in wasteItemIdsNodeIds)
                {
                    await cn.ExecuteAsync(@"
            DELETE FROM WasteItemNode
            WHERE
                WasteItemId = @WasteItemId
                AND NodeId = @NodeId
        ", new { WasteItemId = ids[0], NodeId = ids[1] }, transaction);
                }
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Folds the flat join rows into DTOs by grouping on the row's Id. The scalar fields and
        /// HasDescription come from the first row of each group. An item counts as having a
        /// description unless its text is blank or only an empty paragraph tag.
        /// </summary>
        private static IEnumerable<WasteItemDto> GroupData(IEnumerable<WasteItemQueryResult> query)
        {
            return query.GroupBy(x => x.Id).Select(g =>
            {
                var row = g.First();
                var wasteItem = new WasteItemDto(row)
                {
                    HasDescription = !string.IsNullOrWhiteSpace(row.WasteItemDescription) && row.WasteItemDescription != "<p></p>"
                };
                // Each child list is rebuilt the same way. Repeated rows are collapsed by child
                // Id, and a null child from an unmatched left join is swapped for an empty entity.
                // That placeholder has Id 0 and is then dropped by the Id > 0 filter. For the
                // example of six rows with two nodes, this leaves exactly two NodeDto entries.
                wasteItem.Nodes.AddRange(g.Select(x => x.Node).GroupBy(x => x?.Id).Select(x => new NodeDto(x.First() ?? new Node())).Where(x => x.Id > 0));
                wasteItem.TargetGroups.AddRange(g.Select(x => x.TargetGroup).GroupBy(x => x?.Id).Select(x => new TargetGroupDto(x.First() ?? new TargetGroup())).Where(x => x.Id > 0));
                wasteItem.WasteSynonyms.AddRange(g.Select(x => x.WasteSynonym).GroupBy(x => x?.Id).Select(x => new WasteSynonymDto(x.First() ?? new WasteSynonym())).Where(x => x.Id > 0));
                wasteItem.WasteTreatments.AddRange(g.Select(x => x.WasteTreatment).GroupBy(x => x?.Id).Select(x => new WasteTreatmentDto(x.First() ?? new WasteTreatment())).Where(x => x.Id > 0));
                wasteItem.DisposalInstructions.AddRange(g.Select(x => x.DisposalInstruction).GroupBy(x => x?.Id).Select(x => new DisposalInstructionDto(x.First() ?? new DisposalInstruction())).Where(x => x.Id > 0));
                wasteItem.InternalNotes.AddRange(g.Select(x => x.InternalNote).GroupBy(x => x?.Id).Select(x => new InternalNoteDto(x.First() ?? new InternalNote())).Where(x => x.Id > 0));
                return wasteItem;
            });
        }


    }

}
