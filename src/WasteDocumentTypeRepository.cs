/*
 * Loads one waste document type with its property types in Ordinal order. A joined query returns
 * one row per attached property, each row becomes a partial DTO, and these are merged by type id
 * into one DTO.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using Galrodex.RecyclingGuide.Data.Sql;

namespace Galrodex.RecyclingGuide.Data;

public class WasteDocumentTypeRepository : BaseRepository<WasteDocumentType>, IWasteDocumentTypeRepository
{
    public WasteDocumentTypeRepository(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }

    public async Task<WasteDocumentTypeDto> GetWasteDocumentType(int wasteDocumentTypeId)
    {
        using var cn = Connection;

        await cn.OpenAsync();
        // The left joins keep a type with no properties as a single row whose property columns are
        // null.
        return (await cn.QueryAsync<WasteDocumentType, WasteDocumentTypeProperty, PropertyType, WasteDocumentTypeDto>(@"
            SELECT wdt.*, wdtp.*, wdpt.*
            FROM
                WasteDocumentType wdt
                LEFT OUTER JOIN WasteDocumentTypeProperty wdtp ON wdt.Id = wdtp.WasteDocumentTypeId
                LEFT OUTER JOIN PropertyType wdpt ON wdtp.PropertyTypeId = wdpt.Id
            WHERE
                wdt.Id = @WasteDocumentTypeId
            ORDER BY wdtp.Ordinal
        ",
            (wasteDocumentType, wasteDocumentTypeProperty, propertyType) =>
            {
                var returnValue = new WasteDocumentTypeDto(wasteDocumentType);

                // Null when the type has no properties or a property row has no matching
                // PropertyType; such rows add nothing.
                if (propertyType != null)
                {
                    returnValue.PropertyTypes.Add(new PropertyTypeDto(propertyType));
                }

                return returnValue;
            }, new { WasteDocumentTypeId = wasteDocumentTypeId })).GroupBy(n => n.Id).Select(g =>
        {
            var wasteDocumentTypeResults = g.First();
            wasteDocumentTypeResults.PropertyTypes = g.SelectMany(x => x.PropertyTypes).ToList();
            return wasteDocumentTypeResults;
        }).Single();
    }
}
