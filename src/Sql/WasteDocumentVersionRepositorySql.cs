/*
 * Holds SQL Server query text for waste document versions, each tied to one Node row and, through
 * link tables, to treatments and disposal instructions. The load and review queries flatten those
 * links, so callers must regroup the rows by version id. Scheduling is per node: two queries find
 * due publishes and unpublishes, and the update statements reset those columns.
 */
namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteDocumentVersionRepositorySql
    {
        /// <summary>
        /// Outer joins multiply rows: a version with 2 treatments and 3 instructions comes back as
        /// 6 rows, and one with neither still comes back as one row with NULL wt and di columns.
        /// Nodes 1000 and 1001 are excluded here and in every query that joins Node.
        /// </summary>
        public const string LoadDocumentVersionSql = @"
            SELECT wdv.*, n.*, wt.*, di.*
            FROM
                WasteDocumentVersion wdv
                INNER JOIN Node n ON wdv.NodeId = n.Id
                LEFT OUTER JOIN WasteDocumentTreatment wdt ON wdv.Id = wdt.WasteDocumentVersionId
                LEFT OUTER JOIN WasteTreatment wt ON wdt.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteDocumentDisposalInstruction wddi ON wdv.Id = wddi.WasteDocumentVersionId
                LEFT OUTER JOIN DisposalInstruction di ON wddi.DisposalInstructionId = di.Id
            WHERE
                wdv.Id = @WasteDocumentVersionId
                AND n.Id NOT IN (1000, 1001)
        ";

        public const string LoadDocumentVersionForNodeSql = @"
            SELECT wdv.*, n.*, wt.*, di.*
            FROM
                WasteDocumentVersion wdv
                INNER JOIN Node n ON wdv.NodeId = n.Id
                LEFT OUTER JOIN WasteDocumentTreatment wdt ON wdv.Id = wdt.WasteDocumentVersionId
                LEFT OUTER JOIN WasteTreatment wt ON wdt.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteDocumentDisposalInstruction wddi ON wdv.Id = wddi.WasteDocumentVersionId
                LEFT OUTER JOIN DisposalInstruction di ON wddi.DisposalInstructionId = di.Id
            WHERE
                wdv.NodeId = @NodeId
                AND n.Id NOT IN (1000, 1001)
        ";

        /// <summary>
        /// There is no Node join, so unlike the load queries this returns a node id even for nodes
        /// 1000 and 1001.
        /// </summary>
        public const string GetNodeIdForWasteDocumentVersionSql = @"
            SELECT wdv.NodeId
            FROM
                WasteDocumentVersion wdv
            WHERE
                wdv.Id = @WasteDocumentVersionId
        ";

        /// <summary>
        /// Newest SaveDate comes first, so the first row is the latest saved version.
        /// </summary>
        public const string GetWasteDocumentVersionsForNodeSql = @"
            SELECT wdv.*
            FROM
                WasteDocumentVersion wdv
            WHERE
                wdv.NodeId = @NodeId
            ORDER BY
                wdv.SaveDate DESC
        ";

        /// <summary>
        /// Only rows still published are touched. UnpublishDate records the moment of unpublishing,
        /// and PublishDate is cleared so the publish query below won't pick the version up again.
        /// </summary>
        public const string UnpublishForNode = @"
            UPDATE WasteDocumentVersion
            SET
                IsPublished = 0,
                UnpublishDate = GetDate(),
                PublishDate = NULL
            WHERE NodeId = @NodeId AND IsPublished = 1
        ";

        /// <summary>
        /// Unlike UnpublishForNode, this and the next statement clear a schedule on every version
        /// of the node, published or not.
        /// </summary>
        public const string ClearPublishSchedulingForNodeSql = @"
            UPDATE WasteDocumentVersion
            SET
                PublishDate = NULL
            WHERE NodeId = @NodeId
        ";

        public const string ClearUnpublishSchedulingForNodeSql = @"
            UPDATE WasteDocumentVersion
            SET
                UnpublishDate = NULL
            WHERE NodeId = @NodeId
        ";

        /// <summary>
        /// Picks versions past their ReviewDate that have a real reviewer (not NULL, empty or '0')
        /// and are either published or the latest save of their node. A node with a published first
        /// save and a later draft has both rows picked.
        /// </summary>
        public const string GetWasteDocumentsForReviewSql = @"
            SELECT wdv.*, n.*, wt.*, di.*
            FROM
                WasteDocumentVersion wdv
                INNER JOIN Node n ON wdv.NodeId = n.Id
                LEFT OUTER JOIN WasteDocumentTreatment wdt ON wdv.Id = wdt.WasteDocumentVersionId
                LEFT OUTER JOIN WasteTreatment wt ON wdt.WasteTreatmentId = wt.Id
                LEFT OUTER JOIN WasteDocumentDisposalInstruction wddi ON wdv.Id = wddi.WasteDocumentVersionId
                LEFT OUTER JOIN DisposalInstruction di ON wddi.DisposalInstructionId = di.Id
            WHERE
	            wdv.ReviewDate < GetDate()
	            AND wdv.Reviewer IS NOT NULL
	            AND wdv.Reviewer <> ''
	            AND wdv.Reviewer <> '0'
	            AND (wdv.IsPublished = 1 OR wdv.SaveDate = (SELECT Max(SaveDate) FROM WasteDocumentVersion WHERE NodeId = wdv.NodeId))
                AND n.Id NOT IN (1000, 1001)
        ";

        /// <summary>
        /// Due publishes are unpublished versions whose PublishDate is set and no later than the
        /// server clock.
        /// </summary>
        public const string GetWasteDocumentsForPublishSql = @"
            SELECT wdv.*, n.*
            FROM
	            WasteDocumentVersion wdv
	            INNER JOIN Node n ON wdv.NodeId = n.Id
		    WHERE
			    wdv.IsPublished = 0
			    AND wdv.PublishDate IS NOT NULL
			    AND wdv.PublishDate <= GetDate()
                AND n.Id NOT IN (1000, 1001)
        ";

        public const string GetWasteDocumentsForUnpublishSql = @"
            SELECT wdv.*, n.*
            FROM
	            WasteDocumentVersion wdv
	            INNER JOIN Node n ON wdv.NodeId = n.Id
		    WHERE
			    wdv.IsPublished = 1
			    AND wdv.UnpublishDate IS NOT NULL
			    AND wdv.UnpublishDate <= GetDate()
                AND n.Id NOT IN (1000, 1001)
        ";
    }
}
