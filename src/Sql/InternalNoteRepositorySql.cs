/*
 * Holds the SQL that lists a node's internal notes, newest SaveDate first, and the SQL that
 * deletes all notes of a node.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class InternalNoteRepositorySql
{
    public const string GetInternalNotesForNodeSql = @"
            SELECT intn.*
            FROM
                InternalNote intn
            WHERE
                intn.NodeId = @NodeId
            ORDER BY
                intn.SaveDate DESC
        ";

    public const string DeleteForNode = @"
            DELETE FROM InternalNote
            WHERE NodeId = @NodeId
        ";
}
