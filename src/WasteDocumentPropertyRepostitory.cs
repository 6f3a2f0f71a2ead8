/*
 * Reads and deletes the WasteDocumentProperty rows of a waste document version and loads single
 * properties by id, returning DTOs. Reads open their own connection, the delete runs inside a
 * caller's transaction, and the SQL text comes from WasteDocumentPropertyRepostitorySql.
 */
using System.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Options;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Contracts.Settings;
using Galrodex.RecyclingGuide.Data.Interface;
using Galrodex.RecyclingGuide.Data.Sql;

namespace Galrodex.RecyclingGuide.Data;

public class WasteDocumentPropertyRepostitory : BaseRepository<WasteDocumentProperty>, IWasteDocumentPropertyRepository
{
    public WasteDocumentPropertyRepostitory(IOptions<DatabaseSettings> databaseSettings) : base(databaseSettings)
    {
    }

    public async Task<IEnumerable<WasteDocumentPropertyDto>> GetPropertiesForDocumentVersion(int documentVersionId)
    {
        using var cn = Connection;

        await cn.OpenAsync();
        // Dapper splits each row into a property and its PropertyType, and the lambda nests the
        // type in that property's DTO, giving one DTO per row; rows are buffered, so the sequence
        // stays usable after cn is disposed.
        return await cn.QueryAsync<WasteDocumentProperty, PropertyType, WasteDocumentPropertyDto>(
            WasteDocumentPropertyRepostitorySql.GetPropertiesForDocumentVersionSql,
            (wasteDocumentProperty, propertyType) => new WasteDocumentPropertyDto(wasteDocumentProperty)
            {
                PropertyType = new PropertyTypeDto(propertyType)
            }, new { WasteDocumentVersionId = documentVersionId });
    }

    public async Task DeleteForWasteDocumentVersion(int wasteDocumentVersionId, SqlTransaction transaction)
    {
        // Runs on the caller's transaction connection, so the delete commits or rolls back
        // together with the caller's other writes.
        await transaction.Connection.ExecuteAsync(WasteDocumentPropertyRepostitorySql.DeletePropertiesForWasteDocumentVersion,
            new { WasteDocumentVersionId = wasteDocumentVersionId },
            transaction);
    }

    public async Task<WasteDocumentPropertyDto> GetPropertyById(int id)
    {
        using var cn = Connection;

        await cn.OpenAsync();
        var wasteDocumentProperty = await GetAsync(id);
        return new WasteDocumentPropertyDto(wasteDocumentProperty);
    }
}
