/*
 * Holds SQL Server query text for waste items and their links to target groups, synonyms, nodes,
 * treatments, disposal instructions and internal notes. The four read queries share one join
 * shape, so each returns one row per combination of linked rows, and the caller regroups them by
 * item id. The remaining statements move, cut or clear those links.
 */
namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteItemRepositorySql
    {
        /// <summary>
        /// The target group joins are inner, so an item with no target group row is not returned at
        /// all. Rows multiply across the outer joins: 2 target groups, 3 synonyms and 2 nodes, with
        /// nothing else linked, give 12 rows.
        /// </summary>
        public const string GetWasteItemSql = @"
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

        public const string GetWasteItemsSql = @"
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

        public const string SearchWasteItemsSql = @"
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

        /// <summary>
        /// Filtering on win.NodeId drops items with no node link, so the outer Node join acts as an
        /// inner one here.
        /// </summary>
        public const string GetWasteItemsByNodeSql = @"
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

        public const string MoveWasteItemsSql = @"
            UPDATE WasteItemNode
            SET NodeId = @ToNodeId
            WHERE
	            NodeId = @FromNodeId
	            AND WasteItemId IN @WasteItemIds
        ";

        /// <summary>
        /// Removes a single item-node link, so other nodes keep the item.
        /// </summary>
        public const string DisconnectWasteItemSql = @"
            DELETE FROM WasteItemNode
            WHERE
                WasteItemId = @WasteItemId
                AND NodeId = @NodeId
        ";

        /// <summary>
        /// One batch removes the item's links in five tables. The WasteItem row and its internal
        /// notes survive, and the notes go only through the statement below.
        /// </summary>
        public const string ClearRelationsSql = @"
            DELETE FROM WasteItemNode WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemSynonym WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemTargetGroup WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemTreatment WHERE WasteItemId = @WasteItemId;
            DELETE FROM WasteItemDisposalInstruction WHERE WasteItemId = @WasteItemId;
        ";

        public const string DeleteInternalNotesByWasteItemIdSql = @"
            DELETE FROM InternalNote WHERE WasteItemId = @WasteItemId
        ";
    }
}
