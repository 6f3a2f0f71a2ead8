/*
 * Removes every item-to-node link for one node, while the WasteItem rows stay.
 */
namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteItemNodeRepositorySql
    {
        public const string DeleteForNodeSql = @"
            DELETE FROM WasteItemNode
            WHERE NodeId = @NodeId
        ";
    }
}
