/*
 * Holds SQL Server query text for synonyms and their links to nodes and waste items.
 */
namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteSynonymRepositorySql
    {
        /// <summary>
        /// Both link paths are outer joins, so a synonym on 2 nodes and 3 items yields 6 rows, and
        /// an unlinked synonym gives a single row with NULL n and wi columns.
        /// </summary>
        public const string GetWasteSynonymSql = @"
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

        /// <summary>
        /// Any LIKE wildcards come from the caller, and the sort is case-insensitive.
        /// </summary>
        public const string SearchWasteSynonymsSql = @"
            SELECT
                ws.*
            FROM
                WasteSynonym ws
            WHERE
                ws.Synonym LIKE @SearchString
            ORDER BY ws.Synonym COLLATE Finnish_Swedish_CI_AS
        ";

        /// <summary>
        /// This and the next statement delete only link rows, leaving the synonym itself in place.
        /// </summary>
        public const string DeleteNodeConnections = @"
            DELETE FROM NodeWasteSynonym
            WHERE WasteSynonymId = @WasteSynonymId
        ";

        public const string DeleteWasteItemConnections = @"
            DELETE FROM WasteItemSynonym
            WHERE WasteSynonymId = @WasteSynonymId
        ";

        public const string GetNodeIdsForSynonymSql = @"
            SELECT NodeId FROM NodeWasteSynonym WHERE WasteSynonymId = @WasteSynonymId
        ";
    }
}
