/*
 * Checks that a document type's property types, and a document version's properties, come back
 * sorted by the Ordinal of the type-property link. It also checks that a version's properties can
 * be deleted inside a caller's transaction.
 */
using Galrodex.RecyclingGuide.Contracts.Database;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class DocumentTypeTests
{
    private readonly DatabaseFixture _fixture;

    public DocumentTypeTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task DocumentType_HasItsPropertyTypesInOrdinalOrder()
    {
        // The fixture gives the last name the lowest Ordinal.
        var type = await _fixture.DocumentType("Ohje", "Huomio", "Kuva");
        // A type with no property types is used below to show that reading it gives an empty list,
        // not an error.
        var empty = await _fixture.DocumentType();

        var read = await _fixture.Repositories.DocumentTypes.GetWasteDocumentType(type.Id);

        // With three names the fixture sets Ordinals 3, 2 and 1, so ascending Ordinal reads the
        // names in reverse order.
        Assert.Equal(new[] { "Kuva", "Huomio", "Ohje" }, read.PropertyTypes.Select(p => p.Name));
        Assert.Empty((await _fixture.Repositories.DocumentTypes.GetWasteDocumentType(empty.Id)).PropertyTypes);
    }

    [Fact]
    public async Task PropertiesOfAVersion_AreReadInOrdinalOrderByIdAndDeleted()
    {
        var repositories = _fixture.Repositories;
        var node = await _fixture.Node("Lasi", await _fixture.DocumentType("Ohje", "Kuva"), await _fixture.TargetGroup());
        // CreateDraftFromNode adds one default property per property type of the node's type,
        // which is why two properties are listed here.
        var version = (await repositories.DocumentVersions.CreateDraftFromNode(node, "anna"))!;
        var properties = (await repositories.DocumentProperties.GetPropertiesForDocumentVersion(version.Id)).ToList();
        properties[0].Value = "kuva.png";
        await repositories.DocumentProperties.UpdateAsync(properties[0]);

        Assert.Equal(new[] { "Kuva", "Ohje" }, properties.Select(p => p.PropertyType!.Name));
        Assert.Equal("kuva.png", (await repositories.DocumentProperties.GetPropertyById(properties[0].Id)).Value);

        await using (var connection = new System.Data.SqlClient.SqlConnection(_fixture.ConnectionString))
        {
            await connection.OpenAsync();
            var transaction = connection.BeginTransaction();
            await repositories.DocumentProperties.DeleteForWasteDocumentVersion(version.Id, transaction);
            // The delete must be committed before the read below, because that read runs on the
            // repository's own connection.
            transaction.Commit();
        }
        Assert.Empty(await repositories.DocumentProperties.GetPropertiesForDocumentVersion(version.Id));
    }
}
