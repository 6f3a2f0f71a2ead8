/*
 * Holds the SQL that removes every target-group link of one node.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class NodeTargetGroupRepositorySql
{
    public const string DeleteTargetGroupForNodeSql = @"
        DELETE FROM NodeTargetGroup
        WHERE NodeId = @NodeId
        ";
}
