/*
 * Reads a document type with its properties and their property types. The left joins keep a type
 * with no properties as one row, and rows follow each property's Ordinal.
 */
namespace Galrodex.RecyclingGuide.Data.Sql;

public static class WasteDocumentTypeRepositorySql
{
    public const string GetWasteDocumentTypeSql = @"
            SELECT wdt.*, wdtp.*, wdpt.*
            FROM
                WasteDocumentType wdt
                LEFT OUTER JOIN WasteDocumentTypeProperty wdtp ON wdt.Id = wdtp.WasteDocumentTypeId
                LEFT OUTER JOIN PropertyType wdpt ON wdtp.PropertyTypeId = wdpt.Id
            WHERE
                wdt.Id = @WasteDocumentTypeId
            ORDER BY wdtp.Ordinal
        ";
}
