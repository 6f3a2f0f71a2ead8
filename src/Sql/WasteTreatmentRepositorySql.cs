/*
 * Holds SQL Server query text to search waste treatments and to cut their links to document
 * versions.
 */
namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteTreatmentRepositorySql
    {
        public const string SearchWasteTreatmentsSql = @"
            SELECT wt.*
            FROM
                WasteTreatment wt
            WHERE
                (@TargetGroupId IS NULL OR wt.TargetGroupId = @TargetGroupId)
                AND wt.TreatmentName LIKE @SearchString
            ORDER BY wt.TreatmentName COLLATE Finnish_Swedish_CI_AS
        ";

        public const string DeleteWasteTreatmentRelationsSql = @"
            DELETE FROM
                WasteDocumentTreatment
            WHERE
                WasteTreatmentId = @WasteTreatmentId
        ";
    }
}
