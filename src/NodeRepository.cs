/*
 * Reads and writes recycling-guide nodes in SQL Server through Dapper, together with their links
 * to target groups, waste synonyms, waste items, internal notes, document versions and their
 * parent node. The read methods run one wide join that returns a row for every combination of
 * linked rows. Dapper splits each row into entity objects at every "Id" column, the rows are
 * grouped by node Id, each linked collection is deduplicated, and SetDocumentStates derives
 * publish status from the version rows. SaveNewNode, UpdateNode and DeleteNodes do all their work
 * in one transaction and pass it to the link-table repositories, and CreateUriForNode recomputes
 * the stored Uri with the database function dbo.CreateUriForNode. SetNewParentNodes and
 * RecreateUrisForNodes run plain updates without a transaction, and every method takes the base
 * class's Connection and disposes it when it ends.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Interface;
using Galrodex.RecyclingGuide.Contracts.QueryResults;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using System.Data.SqlClient;

namespace Galrodex.RecyclingGuide.Data
{
    /// <summary>
    /// Handles the Node table itself through BaseRepository&lt;Node&gt; (GetAsync, CreateAsync,
    /// UpdateAsync, DeleteAsync, Connection), and leaves the rows in the link tables to the
    /// injected repositories.
    /// </summary>
    public class NodeRepository : BaseRepository<Node>, INodeRepository
    {
        /// <summary>
        /// Link-table repositories that write and delete rows keyed by node id; write methods pass
        /// them the current transaction so their rows commit or roll back together with the node
        /// row.
        /// </summary>
        private readonly INodeTargetGroupRepository _nodeTargetGroupRepository;
        private readonly ITargetGroupRepository _targetGroupRepository;
        private readonly IWasteDocumentTypeRepository _wasteDocumentTypeRepository;
        private readonly INodeWasteSynonymRepository _nodeWasteSynonymRepository;
        private readonly IInternalNoteRepository _internalNoteRepository;
        private readonly IWasteItemNodeRepository _wasteItemNodeRepository;
        /// <summary>
        /// Used only by SetDocumentStates, to turn a version's SavedBy value into the user shown as
        /// publisher.
        /// </summary>
        private readonly IAzureAdService _azureAdService;

        /// <summary>
        /// Stores the dependencies; databaseSettings goes to the base class, which supplies the
        /// Connection property used by every method.
        /// </summary>
        public NodeRepository(INodeTargetGroupRepository nodeTargetGroupRepository, 
                              ITargetGroupRepository targetGroupRepository, 
                              IWasteDocumentTypeRepository wasteDocumentTypeRepository, 
                              INodeWasteSynonymRepository nodeWasteSynonymRepository,
                              IInternalNoteRepository internalNoteRepository,
                              IWasteItemNodeRepository wasteItemNodeRepository,
                              IAzureAdService azureAdService,
                              IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
        {
            _nodeTargetGroupRepository = nodeTargetGroupRepository;
            _targetGroupRepository = targetGroupRepository;
            _wasteDocumentTypeRepository = wasteDocumentTypeRepository;
            _nodeWasteSynonymRepository = nodeWasteSynonymRepository;
            _internalNoteRepository = internalNoteRepository;
            _wasteItemNodeRepository = wasteItemNodeRepository;
            _azureAdService = azureAdService;
        }

        /// <summary>
        /// Returns one fully populated node, or throws RgException with ErrEntityNotFoundWithId
        /// when no row matches. Because target groups and document type are inner joins, a node
        /// with no target group link also comes back as not found, and ids 1000 and 1001 are never
        /// returned.
        /// </summary>
        public async Task<NodeDto> GetNode(int nodeId)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            // Each result row is one combination of the node's linked rows, so a node with 2
            // target groups, 3 document versions and 2 synonyms yields 2 × 3 × 2 = 12 rows. The
            // column order n, tg, wdt, wdv, intn, ws, pn, wi must match the types array below,
            // because Dapper starts a new object at each column named Id.
            string sql = @"
        SELECT n.*, tg.*, wdt.*, wdv.*, intn.*, ws.*, pn.*, wi.* FROM
	        Node n
	        INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
	        INNER JOIN TargetGroup tg ON ntg.TargetGroupId = tg.Id
	        INNER JOIN WasteDocumentType wdt ON n.WasteDocumentTypeId = wdt.Id
	        LEFT OUTER JOIN WasteDocumentVersion wdv ON n.Id = wdv.NodeId
            LEFT OUTER JOIN InternalNote intn ON n.Id = intn.NodeId
            LEFT OUTER JOIN Node pn ON n.ParentNodeId = pn.Id
            LEFT OUTER JOIN NodeWasteSynonym nws ON n.Id = nws.NodeId
            LEFT OUTER JOIN WasteSynonym ws ON nws.WasteSynonymId = ws.Id
            LEFT OUTER JOIN WasteItemNode win ON n.Id = win.NodeId
            LEFT OUTER JOIN WasteItem wi ON win.WasteItemId = wi.Id
        WHERE
            n.Id = @NodeId
            AND n.Id NOT IN (1000, 1001)
        ORDER BY
            n.Name COLLATE Finnish_Swedish_CI_AS
        ";

            // With splitOn "Id", each of the eight types begins at the next Id column. Node
            // appears twice: first the node itself, then its parent from the pn alias. An object
            // from an outer join with no match is null when its Id column is null, which the
            // grouping below has to handle.
            var result = (await cn.QueryAsync<NodeQueryResult>(
                                                    sql: sql,
                                                    types: new[] { typeof(Node),
                                                                   typeof(TargetGroup),
                                                                   typeof(WasteDocumentType),
                                                                   typeof(WasteDocumentVersion),
                                                                   typeof(InternalNote),
                                                                   typeof(WasteSynonym),
                                                                   typeof(Node),
                                                                   typeof(WasteItem) },
                                                    splitOn: "Id",
                                                    param: new { NodeId = nodeId },
                                                    map: (objects) =>
                                                    {
                                                        return new NodeQueryResult((Node)objects[0])
                                                        {
                                                            TargetGroup = (TargetGroup)objects[1],
                                                            WasteDocumentType = (WasteDocumentType)objects[2],
                                                            WasteDocumentVersion = (WasteDocumentVersion)objects[3],
                                                            InternalNote = (InternalNote)objects[4],
                                                            WasteSynonym = (WasteSynonym)objects[5],
                                                            ParentNode = (Node)objects[6],
                                                            WasteItem = (WasteItem)objects[7]
                                                        };
                                                    }))
                                                    .GroupBy(n => n.Id)
                                                    .Select(g =>
                                                    {
                                                        // Node-level columns are the same on every row of
                                                        // the group, so any row, here the first, gives the
                                                        // node, its parent and its document type.
                                                        var groupedNode = g.First();
                                                        var nodeDto = new NodeDto(groupedNode);

                                                        // Root nodes have no parent row, so ParentNode stays
                                                        // unset for them.
                                                        if (groupedNode.ParentNode != null)
                                                            nodeDto.ParentNode = new NodeDto(groupedNode.ParentNode);

                                                        // Every linked collection uses the same
                                                        // deduplication: take the object from each row,
                                                        // group by its Id (null when unmatched), keep one
                                                        // object per Id, and turn a null into an empty
                                                        // placeholder entity. The Id > 0 filter keeps only
                                                        // positive ids, which removes that placeholder while
                                                        // its Id stays at the default. Example: note ids 5,
                                                        // 5, 7, 7 give notes 5 and 7, and a node with no
                                                        // notes yields a single null group and an empty
                                                        // list.
                                                        nodeDto.InternalNotes.AddRange(g.Select(x => x.InternalNote)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new InternalNoteDto(x.First() ?? new InternalNote()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteSynonyms.AddRange(g.Select(x => x.WasteSynonym)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteSynonymDto(x.First() ?? new WasteSynonym()))
                                                                                        .Where(x => x.Id > 0));
                                                        // Target groups come from an inner join and are
                                                        // never null here, but the same pattern is used so
                                                        // that repeated rows collapse to one entry per
                                                        // group.
                                                        nodeDto.TargetGroups.AddRange(g.Select(x => x.TargetGroup)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new TargetGroupDto(x.First() ?? new TargetGroup()))
                                                                                        .Where(x => x.Id > 0));
                                                        // WasteItemDto also receives the owning node's id,
                                                        // so each item knows which node it was loaded
                                                        // through.
                                                        nodeDto.WasteItems.AddRange(g.Select(x => x.WasteItem)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteItemDto(x.First() ?? new WasteItem(), groupedNode.Id))
                                                                                        .Where(x => x.Id > 0));
                                                        // Passes the whole group, because the version rows
                                                        // are spread across all of the combination rows.
                                                        SetDocumentStates(nodeDto, g);
                                                        return nodeDto;
                                                    }).SingleOrDefault() ?? throw new RgException("Node not found", Errors.ErrEntityNotFoundWithId);

            // Unlike the list methods, this one ignores the joined wdt columns and loads the
            // document type through its own repository call after the query has run.
            result.WasteDocumentType = await _wasteDocumentTypeRepository.GetWasteDocumentType(result.WasteDocumentTypeId);
            return result;
        }

        /// <summary>
        /// Returns the nodes whose ids are in nodeIds, built in the same way as GetNode. Dapper
        /// expands the array into the IN list. Ids that match nothing, or that belong to nodes
        /// without a target group link, are simply missing from the result, and ids 1000 and 1001
        /// are not excluded here.
        /// </summary>
        public async Task<IEnumerable<NodeDto>> GetNodes(int[] nodeIds)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            string sql = @"
        SELECT n.*, tg.*, wdt.*, wdv.*, intn.*, ws.*, pn.*, wi.* FROM
	        Node n
	        INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
	        INNER JOIN TargetGroup tg ON ntg.TargetGroupId = tg.Id
	        INNER JOIN WasteDocumentType wdt ON n.WasteDocumentTypeId = wdt.Id
            LEFT OUTER JOIN WasteDocumentVersion wdv ON n.Id = wdv.NodeId
            LEFT OUTER JOIN InternalNote intn ON n.Id = intn.NodeId
            LEFT OUTER JOIN Node pn ON n.ParentNodeId = pn.Id
            LEFT OUTER JOIN NodeWasteSynonym nws ON n.Id = nws.NodeId
            LEFT OUTER JOIN WasteSynonym ws ON nws.WasteSynonymId = ws.Id
            LEFT OUTER JOIN WasteItemNode win ON n.Id = win.NodeId
            LEFT OUTER JOIN WasteItem wi ON win.WasteItemId = wi.Id
        WHERE
            n.Id IN @NodeIds
        ORDER BY
            n.Name COLLATE Finnish_Swedish_CI_AS
        ";

            // Same eight-way split as GetNode. LINQ GroupBy keeps groups in the order of their
            // first row, so the result stays sorted by name with the Finnish_Swedish collation
            // from the ORDER BY.
            var nodes = (await cn.QueryAsync<NodeQueryResult>(
                                                    sql: sql,
                                                    types: new[] { typeof(Node),
                                                                   typeof(TargetGroup),
                                                                   typeof(WasteDocumentType),
                                                                   typeof(WasteDocumentVersion),
                                                                   typeof(InternalNote),
                                                                   typeof(WasteSynonym),
                                                                   typeof(Node),
                                                                   typeof(WasteItem) },
                                                    splitOn: "Id",
                                                    param: new { NodeIds = nodeIds },
                                                    map: (objects) =>
                                                    {
                                                        return new NodeQueryResult((Node)objects[0])
                                                        {
                                                            TargetGroup = (TargetGroup)objects[1],
                                                            WasteDocumentType = (WasteDocumentType)objects[2],
                                                            WasteDocumentVersion = (WasteDocumentVersion)objects[3],
                                                            InternalNote = (InternalNote)objects[4],
                                                            WasteSynonym = (WasteSynonym)objects[5],
                                                            ParentNode = (Node)objects[6],
                                                            WasteItem = (WasteItem)objects[7]
                                                        };
                                                    }))
                                                    .GroupBy(n => n.Id)
                                                    .Select(g =>
                                                    {
                                                        var groupedNode = g.First();
                                                        // The document type comes from the joined wdt
                                                        // columns. It is an inner join, so the empty
                                                        // fallback entity only guards against a null object.
                                                        var nodeDto = new NodeDto(groupedNode)
                                                        {
                                                            WasteDocumentType = new WasteDocumentTypeDto(g.First().WasteDocumentType ?? new WasteDocumentType())
                                                        };
                                                        if (groupedNode.ParentNode != null)
                                                            nodeDto.ParentNode = new NodeDto(groupedNode.ParentNode);

                                                        nodeDto.InternalNotes.AddRange(g.Select(x => x.InternalNote)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new InternalNoteDto(x.First() ?? new InternalNote()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteSynonyms.AddRange(g.Select(x => x.WasteSynonym)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteSynonymDto(x.First() ?? new WasteSynonym()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.TargetGroups.AddRange(g.Select(x => x.TargetGroup)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new TargetGroupDto(x.First() ?? new TargetGroup()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteItems.AddRange(g.Select(x => x.WasteItem)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteItemDto(x.First() ?? new WasteItem(), groupedNode.Id))
                                                                                        .Where(x => x.Id > 0));
                                                        SetDocumentStates(nodeDto, g);
                                                        return nodeDto;
                                                    });

            // The Select is lazy over the already-read rows: DTO building and SetDocumentStates,
            // including its user lookups, run each time the caller enumerates the result, and each
            // enumeration produces new DTO instances.
            return nodes;
        }

        /// <summary>
        /// Returns every node, or only the nodes linked to forTargetGroup. The enum is sent as its
        /// numeric value, and a parameter value of 0 turns the target-group filter off.
        /// </summary>
        public async Task<IEnumerable<NodeDto>> GetAllNodes(EntityConstants.TargetGroups forTargetGroup = EntityConstants.TargetGroups.None)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            // When a target group is given, the filter removes the other NodeTargetGroup rows, so
            // each returned node's TargetGroups holds only that group. Example: a node in groups 1
            // and 2 loaded with group 2 reports TargetGroups = [2]. Unlike GetNode, ids 1000 and
            // 1001 are not excluded.
            string sql = @"
        SELECT n.*, tg.*, wdt.*, wdv.*, intn.*, ws.*, pn.*, wi.* FROM
	        Node n
	        INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
	        INNER JOIN TargetGroup tg ON ntg.TargetGroupId = tg.Id
	        INNER JOIN WasteDocumentType wdt ON n.WasteDocumentTypeId = wdt.Id
	        LEFT OUTER JOIN WasteDocumentVersion wdv ON n.Id = wdv.NodeId
            LEFT OUTER JOIN InternalNote intn ON n.Id = intn.NodeId
            LEFT OUTER JOIN Node pn ON n.ParentNodeId = pn.Id
            LEFT OUTER JOIN NodeWasteSynonym nws ON n.Id = nws.NodeId
            LEFT OUTER JOIN WasteSynonym ws ON nws.WasteSynonymId = ws.Id
            LEFT OUTER JOIN WasteItemNode win ON n.Id = win.NodeId
            LEFT OUTER JOIN WasteItem wi ON win.WasteItemId = wi.Id
        WHERE
            (@TargetGroupId = 0 OR ntg.TargetGroupId = @TargetGroupId)
        ORDER BY
            n.Name COLLATE Finnish_Swedish_CI_AS
        ";

            // Same split and mapping as GetNode, and the result again keeps the name order through
            // GroupBy.
            var nodes = (await cn.QueryAsync<NodeQueryResult>(
                                                    sql: sql,
                                                    types: new[] { typeof(Node),
                                                                   typeof(TargetGroup),
                                                                   typeof(WasteDocumentType),
                                                                   typeof(WasteDocumentVersion),
                                                                   typeof(InternalNote),
                                                                   typeof(WasteSynonym),
                                                                   typeof(Node),
                                                                   typeof(WasteItem) },
                                                    splitOn: "Id",
                                                    param: new { TargetGroupId = forTargetGroup },
                                                    map: (objects) =>
                                                    {
                                                        return new NodeQueryResult((Node)objects[0])
                                                        {
                                                            TargetGroup = (TargetGroup)objects[1],
                                                            WasteDocumentType = (WasteDocumentType)objects[2],
                                                            WasteDocumentVersion = (WasteDocumentVersion)objects[3],
                                                            InternalNote = (InternalNote)objects[4],
                                                            WasteSynonym = (WasteSynonym)objects[5],
                                                            ParentNode = (Node)objects[6],
                                                            WasteItem = (WasteItem)objects[7]
                                                        };
                                                    }))
                                                    .GroupBy(n => n.Id)
                                                    .Select(g =>
                                                    {
                                                        var groupedNode = g.First();
                                                        // The document type is taken from the first row,
                                                        // since it is the same for every row of the node.
                                                        var nodeDto = new NodeDto(groupedNode)
                                                        {
                                                            WasteDocumentType = new WasteDocumentTypeDto(g.First().WasteDocumentType ?? new WasteDocumentType())
                                                        };

                                                        if (groupedNode.ParentNode != null)
                                                            nodeDto.ParentNode = new NodeDto(groupedNode.ParentNode);

                                                        nodeDto.InternalNotes.AddRange(g.Select(x => x.InternalNote)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new InternalNoteDto(x.First() ?? new InternalNote()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteSynonyms.AddRange(g.Select(x => x.WasteSynonym)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteSynonymDto(x.First() ?? new WasteSynonym()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.TargetGroups.AddRange(g.Select(x => x.TargetGroup)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new TargetGroupDto(x.First() ?? new TargetGroup()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteItems.AddRange(g.Select(x => x.WasteItem)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteItemDto(x.First() ?? new WasteItem(), groupedNode.Id))
                                                                                        .Where(x => x.Id > 0));

                                                        SetDocumentStates(nodeDto, g);
                                                        return nodeDto;
                                                    });
            // The result is lazy in the same way as in GetNodes, so the caller triggers the DTO
            // building and the user lookups when it enumerates.
            return nodes;
        }

        /// <summary>
        /// Returns the direct children of nodeId, matched on ParentNodeId, sorted by name.
        /// Grandchildren are not included, and a node id with no children gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<NodeDto>> GetChildren(int nodeId)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            string sql = @"
        SELECT n.*, tg.*, wdt.*, wdv.*, intn.*, ws.*, pn.*, wi.* FROM
	        Node n
	        INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
	        INNER JOIN TargetGroup tg ON ntg.TargetGroupId = tg.Id
	        INNER JOIN WasteDocumentType wdt ON n.WasteDocumentTypeId = wdt.Id
	        LEFT OUTER JOIN WasteDocumentVersion wdv ON n.Id = wdv.NodeId
            LEFT OUTER JOIN InternalNote intn ON n.Id = intn.NodeId
            LEFT OUTER JOIN Node pn ON n.ParentNodeId = pn.Id
            LEFT OUTER JOIN NodeWasteSynonym nws ON n.Id = nws.NodeId
            LEFT OUTER JOIN WasteSynonym ws ON nws.WasteSynonymId = ws.Id
            LEFT OUTER JOIN WasteItemNode win ON n.Id = win.NodeId
            LEFT OUTER JOIN WasteItem wi ON win.WasteItemId = wi.Id
        WHERE
            n.ParentNodeId = @ParentNodeId
        ORDER BY
            n.Name COLLATE Finnish_Swedish_CI_AS
        ";

            // Same eight-way split. Every returned node's ParentNode is the node identified by
            // nodeId, read from the pn join.
            var nodes = (await cn.QueryAsync<NodeQueryResult>(
                                                    sql: sql,
                                                    types: new[] { typeof(Node),
                                                                   typeof(TargetGroup),
                                                                   typeof(WasteDocumentType),
                                                                   typeof(WasteDocumentVersion),
                                                                   typeof(InternalNote),
                                                                   typeof(WasteSynonym),
                                                                   typeof(Node),
                                                                   typeof(WasteItem) },
                                                    splitOn: "Id",
                                                    param: new { ParentNodeId = nodeId },
                                                    map: (objects) =>
                                                    {
                                                        return new NodeQueryResult((Node)objects[0])
                                                        {
                                                            TargetGroup = (TargetGroup)objects[1],
                                                            WasteDocumentType = (WasteDocumentType)objects[2],
                                                            WasteDocumentVersion = (WasteDocumentVersion)objects[3],
                                                            InternalNote = (InternalNote)objects[4],
                                                            WasteSynonym = (WasteSynonym)objects[5],
                                                            ParentNode = (Node)objects[6],
                                                            WasteItem = (WasteItem)objects[7]
                                                        };
                                                    }))
                                                    .GroupBy(n => n.Id)
                                                    .Select(g =>
                                                    {
                                                        // Node-level data and the joined document type are
                                                        // taken from the first row of each group.
                                                        var groupedNode = g.First();

                                                        var nodeDto = new NodeDto(groupedNode)
                                                        {
                                                            WasteDocumentType = new WasteDocumentTypeDto(g.First().WasteDocumentType ?? new WasteDocumentType())
                                                        };

                                                        if (groupedNode.ParentNode != null)
                                                            nodeDto.ParentNode = new NodeDto(groupedNode.ParentNode);

                                                        nodeDto.InternalNotes.AddRange(g.Select(x => x.InternalNote)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new InternalNoteDto(x.First() ?? new InternalNote()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteSynonyms.AddRange(g.Select(x => x.WasteSynonym)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteSynonymDto(x.First() ?? new WasteSynonym()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.TargetGroups.AddRange(g.Select(x => x.TargetGroup)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new TargetGroupDto(x.First() ?? new TargetGroup()))
                                                                                        .Where(x => x.Id > 0));
                                                        nodeDto.WasteItems.AddRange(g.Select(x => x.WasteItem)
                                                                                        .GroupBy(x => x?.Id)
                                                                                        .Select(x => new WasteItemDto(x.First() ?? new WasteItem(), groupedNode.Id))
                                                                                        .Where(x => x.Id > 0));
                                                        SetDocumentStates(nodeDto, g);
                                                        return nodeDto;
                                                    });
            // Also lazy: the per-node work runs on enumeration.
            return nodes;
        }

        /// <summary>
        /// Derives the publish flags, dates and status from every version row in the group. Version
        /// rows repeat across the combination rows, which does not affect these results. With no
        /// versions the node is Empty and both flags are false. Otherwise the latest version by
        /// SaveDate decides the status: an unpublished version with a future PublishDate is
        /// DraftScheduledToPublish, a published one is Published, and anything else is Draft.
        /// </summary>
        private void SetDocumentStates(NodeDto nodeDto, IGrouping<int, NodeQueryResult> wasteDocumentGroup)
        {
            if (wasteDocumentGroup.Any(x => x.WasteDocumentVersion != null))
            {
                // The first row, in group order, whose version is published; its UnpublishDate and
                // existence give UnpublishAt and HasPublishedDocument.
                var activeDocument = wasteDocumentGroup.FirstOrDefault(x => x.WasteDocumentVersion != null && x.WasteDocumentVersion.IsPublished)?.WasteDocumentVersion;
                nodeDto.UnpublishAt = activeDocument?.UnpublishDate;

                nodeDto.HasPublishedDocument = activeDocument != null;

                // Descending by SaveDate puts rows with a null key last, and FirstOrDefault then
                // skips rows without a version, so this is the most recently saved version.
                var latestDocument = wasteDocumentGroup.OrderByDescending(x => x.WasteDocumentVersion?.SaveDate).FirstOrDefault(x => x.WasteDocumentVersion != null)?.WasteDocumentVersion;
                nodeDto.HasDraftDocument = latestDocument != null && !latestDocument.IsPublished;

                // PublishAt is only set while the latest version is still unpublished. A published
                // latest version leaves it null.
                nodeDto.PublishAt = latestDocument?.IsPublished == false ? latestDocument.PublishDate : null;
                nodeDto.LastSavedDocumentDate = latestDocument?.SaveDate;

                // PublishDate is compared with DateTime.UtcNow, so stored dates are treated as
                // UTC. Example: latest version unpublished with PublishDate an hour ahead gives
                // DraftScheduledToPublish, and with a past or null date it falls through to Draft.
                if (latestDocument?.PublishDate != null && latestDocument.PublishDate > DateTime.UtcNow && latestDocument.IsPublished == false)
                {
                    nodeDto.Status = EntityConstants.NodeStatuses.DraftScheduledToPublish;
                }
                else if (latestDocument != null && latestDocument.IsPublished)
                {
                    // When the latest version is published, the publish date and the user both
                    // come from that version rather than from activeDocument.
                    nodeDto.Status = EntityConstants.NodeStatuses.Published;
                    nodeDto.PublishedVersionDate = latestDocument.PublishDate;

                    if (latestDocument.SavedBy != null)
                        nodeDto.PublishedVersionUser = _azureAdService.GetAdUser(latestDocument.SavedBy).Result;
                }
                else
                {
                    // Draft case: a node whose newest save is unpublished can still have an older
                    // published version. Example: saved at t1 and published, then saved at t2
                    // unpublished, gives Draft with HasDraftDocument and HasPublishedDocument both
                    // true and PublishedVersionDate taken from t1.
                    if (activeDocument != null)
                    {
                        nodeDto.PublishedVersionDate = activeDocument.PublishDate;

                        if (activeDocument.SavedBy != null)
                            nodeDto.PublishedVersionUser = _azureAdService.GetAdUser(activeDocument.SavedBy).Result;
                    }
                    nodeDto.Status = EntityConstants.NodeStatuses.Draft;
                }
            }
            else
            {
                // Only the flags and Status are set here, so the date fields stay as the DTO had
                // them.
                nodeDto.HasDraftDocument = nodeDto.HasPublishedDocument = false;
                nodeDto.Status = EntityConstants.NodeStatuses.Empty;
            }
        }

        /// <summary>
        /// Inserts a node and its target-group, synonym and waste-item links in one transaction,
        /// and returns a DTO with the final Uri, the target groups and the document type.
        /// </summary>
        public async Task<NodeDto> SaveNewNode(NodeDto node)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // SaveDate is stored in UTC. The GUID only fills Uri for the insert, and
                // CreateUriForNode overwrites it with the computed value before the commit.
                node.SaveDate = DateTime.UtcNow;
                node.Slug = node.Name.ToUrified();
                node.Uri = Guid.NewGuid().ToString();
                // The node must be inserted first: its generated Id is needed for the Uri function
                // and for every link row below.
                Node newNode = await CreateAsync(node, transaction);

                var newNodeDto = new NodeDto(newNode);
                // Uses the transaction's connection, so the function sees the uncommitted new row.
                await CreateUriForNode(newNodeDto, transaction);

                // TargetGroups is enumerated without a null check, so it must be non-null. A null
                // list throws, and the catch block rolls everything back.
                foreach (var targetGroup in node.TargetGroups)
                {
                    var nodeTargetGroup = await _nodeTargetGroupRepository.CreateAsync(new NodeTargetGroup() { NodeId = newNode.Id, TargetGroupId = targetGroup.Id }, transaction);
                    // Each target group is read back by id only to fill the returned DTO.
                    newNodeDto.TargetGroups.Add(new TargetGroupDto(await _targetGroupRepository.GetAsync(nodeTargetGroup.TargetGroupId)));
                }

                // Synonym and waste-item links are written here but are not added to the returned
                // DTO by this method.
                if (node.WasteSynonyms != null)
                {
                    foreach (var wasteSynonym in node.WasteSynonyms)
                    {
                        await _nodeWasteSynonymRepository.CreateAsync(new NodeWasteSynonym() { NodeId = newNode.Id, WasteSynonymId = wasteSynonym.Id }, transaction);
                    }
                }

                if (node.WasteItems != null)
                {
                    foreach (var wasteItem in node.WasteItems)
                    {
                        await _wasteItemNodeRepository.CreateAsync(new WasteItemNode() { NodeId = newNode.Id, WasteItemId = wasteItem.Id }, transaction);
                    }
                }

                // The document type is looked up by the id stored on the new node and attached to
                // the returned DTO.
                newNodeDto.WasteDocumentType = new WasteDocumentTypeDto(await _wasteDocumentTypeRepository.GetAsync(newNodeDto.WasteDocumentTypeId));

                // Nothing is visible to other connections until this commit, so a failure at any
                // earlier step leaves no node and no links behind.
                await transaction.CommitAsync();

                return newNodeDto;
            }
            catch
            {
                // Any exception rolls back the node row and all links created so far, then
                // rethrows the original error.
                if (transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Updates the node's name, parent and document type, recomputes its slug and Uri, and
        /// replaces all of its target-group, synonym and waste-item links in one transaction.
        /// Internal notes and document versions are left unchanged.
        /// </summary>
        public async Task<NodeDto> UpdateNode(NodeDto node)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // Loads the stored row and copies only the editable fields onto it, so columns
                // such as SaveDate keep their stored values.
                var existingNode = await GetAsync(node.Id);

                existingNode.Name = node.Name;
                existingNode.ParentNodeId = node.ParentNodeId;
                existingNode.WasteDocumentTypeId = node.WasteDocumentTypeId;
                existingNode.Slug = node.Name.ToUrified();

                Node savedNode = await UpdateAsync(existingNode, transaction);

                var nodeDto = new NodeDto(savedNode);
                // The Uri is recomputed for this node only, inside the transaction, after the name
                // and parent change.
                await CreateUriForNode(nodeDto, transaction);

                // Links are replaced rather than merged: every existing row for the node is
                // deleted, then the rows from the DTO are inserted.
                string deleteTargetGroupsSql = @"
        DELETE FROM NodeTargetGroup WHERE NodeId = @NodeId
    ";

                await cn.ExecuteAsync(deleteTargetGroupsSql, new { NodeId = node.Id }, transaction: transaction);

                // Because the delete runs regardless, a null TargetGroups removes every
                // target-group link for the node.
                if (node.TargetGroups != null)
                {
                    foreach (var targetGroup in node.TargetGroups)
                    {
                        var nodeTargetGroup = await _nodeTargetGroupRepository.CreateAsync(new NodeTargetGroup() { NodeId = savedNode.Id, TargetGroupId = targetGroup.Id }, transaction);
                        nodeDto.TargetGroups.Add(new TargetGroupDto(await _targetGroupRepository.GetAsync(nodeTargetGroup.TargetGroupId)));
                    }
                }


                string deleteWasteSynonymsSql = @"
        DELETE FROM NodeWasteSynonym WHERE NodeId = @NodeId
    ";

                await cn.ExecuteAsync(deleteWasteSynonymsSql, new { NodeId = node.Id }, transaction: transaction);

                // A null WasteSynonyms likewise leaves the node with no synonym links; the
                // returned DTO does not list the synonyms.
                if (node.WasteSynonyms != null)
                {
                    foreach (var wasteSynonym in node.WasteSynonyms)
                    {
                        await _nodeWasteSynonymRepository.CreateAsync(new NodeWasteSynonym() { NodeId = savedNode.Id, WasteSynonymId = wasteSynonym.Id }, transaction);
                    }
                }

                string deleteWasteItemSql = @"
        DELETE FROM WasteItemNode WHERE NodeId = @NodeId
    ";

                // Waste-item links follow the same replace-all rule, and a null list clears them.
                await cn.ExecuteAsync(deleteWasteItemSql, new { NodeId = node.Id }, transaction: transaction);

                if (node.WasteItems != null)
                {
                    foreach (var wasteItem in node.WasteItems)
                    {
                        await _wasteItemNodeRepository.CreateAsync(new WasteItemNode() { NodeId = savedNode.Id, WasteItemId = wasteItem.Id }, transaction);
                    }
                }

                // Committing last means a failure in any delete or insert restores the previous
                // links and fields.
                await transaction.CommitAsync();

                // The returned DTO carries the saved node fields, the new Uri and the target
                // groups; synonyms, waste items and the document type are not filled in.
                return nodeDto;
            }
            catch
            {
                // Rolls back every change made in this call and rethrows.
                if(transaction != null)
                    await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Deletes each node in nodeIds along with its target-group links, document versions,
        /// synonym links, internal notes and waste-item links, all in one transaction. The version
        /// repository is passed in by the caller rather than injected, but it works inside the same
        /// transaction.
        /// </summary>
        public async Task DeleteNodes(int[] nodeIds, IWasteDocumentVersionRepository wasteDocumentVersionRepository)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            using var transaction = (SqlTransaction)await cn.BeginTransactionAsync();
            try
            {
                // For each node the rows that reference it are removed before the node row, so no
                // link rows are left pointing at a deleted node.
                foreach (var nodeId in nodeIds)
                {
                    await _nodeTargetGroupRepository.DeleteTargetGroupsForNode(nodeId, transaction);
                    await wasteDocumentVersionRepository.DeleteWasteDocumentVersionsForNode(nodeId, transaction);
                    await _nodeWasteSynonymRepository.DeleteForNode(nodeId, transaction);
                    await _internalNoteRepository.DeleteForNode(nodeId, transaction);
                    await _wasteItemNodeRepository.DeleteForNode(nodeId, transaction);
                    await DeleteAsync(nodeId, transaction);
                }

                // The whole batch commits together: if any node fails, none of the nodes in the
                // array are deleted.
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Moves the nodes in nodeIds under parentNodeId. A null parentNodeId stores NULL, which
        /// makes them root nodes.
        /// </summary>
        public async Task SetNewParentNodes(int[] nodeIds, int? parentNodeId, int[] recreateUrisForIds)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            // These two statements run without a transaction, so the parent can change while the
            // Uri update fails. The moved nodes and the nodes in recreateUrisForIds get new Uris here.
            await cn.ExecuteAsync(@"
        UPDATE Node SET ParentNodeId = @ParentNodeId WHERE Id IN @NodeIds
        ", new { NodeIds = nodeIds, ParentNodeId = parentNodeId });

            // Runs after the parent update, so Uris are computed from the rows as they stand after
            // the move. Union removes duplicates: nodeIds [3, 4] with recreateUrisForIds [4, 9]
            // gives [3, 4, 9].
            await cn.ExecuteAsync(@"
        UPDATE n
        SET
	        n.Uri = dbo.CreateUriForNode(n.Id)
        FROM
	        [Node] n
        WHERE
	        n.Id IN @NodeIds
    ", new { NodeIds = nodeIds.Union(recreateUrisForIds).ToArray() });
        }

        /// <summary>
        /// Recomputes and stores the Uri of each node in nodeIds with one UPDATE statement, without
        /// a transaction; ids that match no row are ignored.
        /// </summary>
        public async Task RecreateUrisForNodes(int[] nodeIds)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            await cn.ExecuteAsync(@"
        UPDATE n
        SET
	        n.Uri = dbo.CreateUriForNode(n.Id)
        FROM
	        [Node] n
        WHERE
	        n.Id IN @NodeIds
    ", new { NodeIds = nodeIds });
        }

        /// <summary>
        /// Returns true when at least one node with exactly this name and document type is linked
        /// to the target group. No node id is excluded, so checking an existing node against its
        /// own name returns true.
        /// </summary>
        public async Task<bool> CheckNameDuplicateForTargetGroup(string name, int wasteDocumentTypeId, int targetGroupId)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            string sql = @"
        SELECT Count(*) 
		FROM 
			Node n
			INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
		WHERE 
            Name = @NodeName 
            AND n.WasteDocumentTypeId = @WasteDocumentTypeId
            AND ntg.TargetGroupId = @TargetGroupId
    ";

            // The count comes back as an int through ExecuteScalarAsync, and any positive count
            // means a duplicate.
            int result = await cn.ExecuteScalarAsync<int>(sql, new { NodeName = name, WasteDocumentTypeId = wasteDocumentTypeId, TargetGroupId = targetGroupId });

            return result > 0;
        }

        /// <summary>
        /// Searches nodes by name pattern, optionally narrowed by document types and target group.
        /// searchString and wasteDocumentTypeIds must be non-null, since both are dereferenced
        /// before the query runs. An empty type array turns the type filter off, and a null
        /// targetGroupId turns the target-group filter off.
        /// </summary>
        public async Task<IEnumerable<NodeDto>> SearchNodes(int[] wasteDocumentTypeIds, int? targetGroupId, string searchString)
        {
            using SqlConnection cn = Connection;
            await cn.OpenAsync();

            // In case * is used then replace with % char
            searchString = searchString.Replace("*", "%");

            // No wildcards are added around the pattern, so "glas" matches only that whole name
            // while "glas*" becomes "glas%" and matches by prefix. The constant 0 AS Id gives
            // Dapper a split point for ChildCounts, and because it is 0 rather than NULL the
            // ChildCounts object is never null. Notes, synonyms and waste items are not joined, so
            // those lists stay empty and each node yields target groups × versions rows.
            string sql = @"
        SELECT n.*, tg.*, wdt.*, wdv.*, pn.*, 0 AS Id, 
			(SELECT Count(*) FROM Node WHERE ParentNodeId = n.Id AND WasteDocumentTypeId = 2) AS FractionCount, (SELECT Count(*) FROM WasteItemNode WHERE NodeId = n.Id) AS WasteCount FROM
	        Node n
	        INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
	        INNER JOIN TargetGroup tg ON ntg.TargetGroupId = tg.Id
	        INNER JOIN WasteDocumentType wdt ON n.WasteDocumentTypeId = wdt.Id
            LEFT OUTER JOIN WasteDocumentVersion wdv ON n.Id = wdv.NodeId
            LEFT OUTER JOIN Node pn ON n.ParentNodeId = pn.Id
        WHERE
            (@IdCount = 0 OR n.WasteDocumentTypeId IN @WasteDocumentTypeIds)
            AND (@TargetGroupId IS NULL OR ntg.TargetGroupId = @TargetGroupId)
            AND n.Name LIKE @SearchString
            AND n.Id NOT IN (1000, 1001)
        ORDER BY n.Name COLLATE Finnish_Swedish_CI_AS
    ";

            // Six split types: node, target group, document type, version, parent node, then the
            // two counts read into ChildCounts.
            var nodes = (await cn.QueryAsync<Node,
                                              TargetGroup,
                                              WasteDocumentType,
                                              WasteDocumentVersion,
                                              Node,
                                              ChildCounts,
                                              NodeQueryResult>(
                    sql: sql,
                    splitOn: "Id",
                    param: new { WasteDocumentTypeIds = wasteDocumentTypeIds, IdCount = wasteDocumentTypeIds.Length, TargetGroupId = targetGroupId, SearchString = searchString },
                    map: (node, targetGroup, wasteDocumentType, currentWasteDocumentVersion, parentNode, childCounts) =>
                    {
                        return new NodeQueryResult(node)
                        {
                            TargetGroup = targetGroup,
                            WasteDocumentType = wasteDocumentType,
                            WasteDocumentVersion = currentWasteDocumentVersion,
                            ParentNode = parentNode,
                            FractionCount = childCounts.FractionCount,
                            WasteCount = childCounts.WasteCount
                        };
                    }))
                    .GroupBy(n => n.Id)
                    .Select(g =>
                    {
                        // Both counts are subqueries on the node, so every row of the group
                        // carries the same values.
                        var node = g.First();
                        var nodeDto = new NodeDto(node)
                        {
                            WasteDocumentType = new WasteDocumentTypeDto(g.First().WasteDocumentType ?? new WasteDocumentType()),
                            FractionCount = g.First().FractionCount,
                            WasteCount = g.First().WasteCount
                        };
                        if (node.ParentNode != null)
                            nodeDto.ParentNode = new NodeDto(node.ParentNode);
                        // Only target groups are deduplicated here. With a targetGroupId filter
                        // this list holds just that group, as in GetAllNodes.
                        nodeDto.TargetGroups.AddRange(g.Select(x => x.TargetGroup)
                                                        .GroupBy(x => x?.Id)
                                                        .Select(x => new TargetGroupDto(x.First() ?? new TargetGroup()))
                                                        .Where(x => x.Id > 0));
                        // The joined version rows give the same status fields as in the other read
                        // methods.
                        SetDocumentStates(nodeDto, g);
                        return nodeDto;
                    });

            // Lazy like the other list methods, so the user lookups run when the caller
            // enumerates.
            return nodes;
        }

        /// <summary>
        /// Computes a node's Uri with dbo.CreateUriForNode, stores it on the Node row and sets it
        /// on the DTO.
        /// </summary>
        private async Task CreateUriForNode(NodeDto node, SqlTransaction transaction)
        {
            SqlConnection cn;
            // Reusing the transaction's connection lets the update join the caller's transaction
            // and see its uncommitted rows. Otherwise it opens a connection of its own.
            if (transaction != null && transaction.Connection != null)
            {
                cn = transaction.Connection;
            }
            else
            {
                cn = Connection;
                await cn.OpenAsync();
            }

            // The value is computed once into @Uri, written to the row and selected back, so the
            // DTO gets exactly the value that was stored.
            string sql = @"
        DECLARE @Uri nvarchar(200);
		SELECT @Uri = dbo.CreateUriForNode(@NodeId);
		UPDATE [Node] SET Uri = @Uri WHERE Id = @NodeId;
        SELECT @Uri;
    ";

            node.Uri = await cn.ExecuteScalarAsync<string>(sql, new { NodeId = node.Id }, transaction: transaction);

            // Disposes the connection only when no transaction was passed in, because a
            // transaction's connection belongs to the caller, which still has to commit on it.
            if (transaction == null)
            {
                await cn.DisposeAsync();
            }
        }
    }
}
