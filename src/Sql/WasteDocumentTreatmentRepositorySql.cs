/*
 * Holds the SQL that removes every treatment link of one document version.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class WasteDocumentTreatmentRepositorySql
{
    public const string DeleteForWasteDocumentVersionSql = @"
            DELETE FROM WasteDocumentTreatment
            WHERE WasteDocumentVersionId = @WasteDocumentVersionId
        ";
}
