/*
 * Holds the SQL behind node reads and writes. The four reads share one join over node, target
 * group, document type, versions, notes, parent, synonyms and waste items, and differ only in the
 * WHERE. Each one-to-many join multiplies rows, so the reader must fold them back into one node
 * each. The remaining statements move nodes, clear a node's link rows, search with counts, check
 * names and build URIs through dbo.CreateUriForNode.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class NodeRepositorySql
{
    public const string GetAllNodesSql = @"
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

    public const string GetChildNodesSql = @"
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

    /// <summary>
    /// Node ids 1000 and 1001 are excluded here and in SearchNodesSql, so asking for either returns
    /// no rows.
    /// </summary>
    public const string GetNodeSql = @"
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

    public const string GetNodesSql = @"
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

    public const string SetNewParentNodeSql = @"
        UPDATE Node SET ParentNodeId = @ParentNodeId WHERE Id = @NodeId
        ";

    public const string SetNewParentNodesSql = @"
        UPDATE Node SET ParentNodeId = @ParentNodeId WHERE Id IN @NodeIds
        ";

    public const string ClearNodeTargetGroupsSql = @"
        DELETE FROM NodeTargetGroup WHERE NodeId = @NodeId
    ";

    public const string ClearNodeWasteSynonymsSql = @"
        DELETE FROM NodeWasteSynonym WHERE NodeId = @NodeId
    ";

    public const string ClearWasteItemNodesSql = @"
        DELETE FROM WasteItemNode WHERE NodeId = @NodeId
    ";

    public const string SearchNodesSql = @"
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

    /// <summary>
    /// The name comparison follows the column's collation. No node id is left out, so a stored node
    /// that already has this name, type and group counts itself.
    /// </summary>
    public const string CheckNameDuplicateForTargetGroupSql = @"
        SELECT Count(*) 
		FROM 
			Node n
			INNER JOIN NodeTargetGroup ntg ON n.Id = ntg.NodeId
		WHERE 
            Name = @NodeName 
            AND n.WasteDocumentTypeId = @WasteDocumentTypeId
            AND ntg.TargetGroupId = @TargetGroupId
    ";

    /// <summary>
    /// Computes the URI once, stores it and returns it as the single result. Assigning to the
    /// nvarchar(200) variable cuts a longer value to 200 characters, so the stored and returned URI
    /// are both the cut one.
    /// </summary>
    public const string CreateUriForNode = @"
        DECLARE @Uri nvarchar(200);
		SELECT @Uri = dbo.CreateUriForNode(@NodeId);
		UPDATE [Node] SET Uri = @Uri WHERE Id = @NodeId;
        SELECT @Uri;
    ";

    /// <summary>
    /// The set-based form for many nodes, which returns nothing. Each listed node gets
    /// dbo.CreateUriForNode of its own id.
    /// </summary>
    public const string ReCreateUrisForNodes = @"
        UPDATE n
        SET
	        n.Uri = dbo.CreateUriForNode(n.Id)
        FROM
	        [Node] n
        WHERE
	        n.Id IN @NodeIds
    ";
}
