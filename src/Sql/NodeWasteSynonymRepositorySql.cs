/*
 * Holds the SQL that removes every synonym link of one node.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class NodeWasteSynonymRepositorySql
{
    public const string DeleteForNode = @"
            DELETE FROM NodeWasteSynonym
            WHERE NodeId = @NodeId
        ";
}
