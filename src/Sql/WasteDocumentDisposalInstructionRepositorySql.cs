/*
 * Holds the SQL that removes every disposal-instruction link of one document version.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class WasteDocumentDisposalInstructionRepositorySql
{
    public const string DeleteForWasteDocumentVersionSql = @"
            DELETE FROM WasteDocumentDisposalInstruction
            WHERE WasteDocumentVersionId = @WasteDocumentVersionId
        ";
}
