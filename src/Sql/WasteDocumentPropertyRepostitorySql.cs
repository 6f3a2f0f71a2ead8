/*
 * Holds SQL that reads or deletes the property rows of one waste document version, both keyed by a
 * @WasteDocumentVersionId parameter.
 */
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;

namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteDocumentPropertyRepostitorySql
    {
        /// <summary>
        /// The inner joins keep a property only when its type is linked to the waste document type
        /// of the version's node, and that link's Ordinal sets the row order; property columns come
        /// first, then type columns.
        /// </summary>
        public static string GetPropertiesForDocumentVersionSql =
        @"
            SELECT wdp.*, wdpt.*
            FROM 
                WasteDocumentProperty wdp
	            INNER JOIN WasteDocumentVersion wdv ON wdp.WasteDocumentVersionId = wdv.Id
	            INNER JOIN Node n ON wdv.NodeId = n.Id
                INNER JOIN PropertyType wdpt ON wdp.PropertyTypeId = wdpt.Id
                INNER JOIN WasteDocumentTypeProperty wdtp ON wdpt.Id = wdtp.PropertyTypeId AND wdtp.WasteDocumentTypeId = n.WasteDocumentTypeId
            WHERE
                wdp.WasteDocumentVersionId = @WasteDocumentVersionId
            ORDER BY wdtp.Ordinal
        ";


        public static string DeletePropertiesForWasteDocumentVersion =
        @"
            DELETE FROM WasteDocumentProperty
            WHERE WasteDocumentVersionId = @WasteDocumentVersionId
        ";
    }
}
