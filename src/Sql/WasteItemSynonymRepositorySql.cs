/*
 * Returns the id of each waste item linked to one synonym, or no rows when none are linked.
 */
namespace Galrodex.RecyclingGuide.Data.Sql
{
    public static class WasteItemSynonymRepositorySql
    {
        public const string GetWasteItemIdsForSynonymSql = @"
            SELECT WasteItemId FROM WasteItemSynonym WHERE WasteSynonymId = @WasteSynonymId
        ";
    }
}
