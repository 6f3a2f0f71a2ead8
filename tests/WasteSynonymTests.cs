/*
 * Runs the waste synonym repository on the shared database fixture. The tests create a synonym
 * with node and item links and replace those links on update. They also show that a linked synonym
 * cannot be deleted unless its relations go with it, and that search takes a star as a wildcard.
 */
using System.Data.SqlClient;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class WasteSynonymTests
{
    private readonly DatabaseFixture _fixture;
    private readonly Repositories _repositories;

    public WasteSynonymTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        _repositories = fixture.Repositories;
    }

    [Fact]
    public async Task Synonym_IsCreatedWithLinksAndUpdatedWithNewOnes()
    {
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType();
        var firstNode = await _fixture.Node("Kartonki", type, targetGroup);
        var secondNode = await _fixture.Node("Paperi", type, targetGroup);
        var item = await _repositories.WasteItems.CreateWasteItem(new WasteItemDto { Name = "Maitotölkki", SavedBy = "anna", TargetGroups = { targetGroup } });

        var created = await _repositories.WasteSynonyms.CreateWasteSynonym(new WasteSynonymDto
        {
            Synonym = "tölkki", SaveDate = DateTime.UtcNow, Nodes = { firstNode }, WasteItems = { item }
        });
        Assert.Equal((firstNode.Id, item.Id), (created.Nodes.Single().Id, created.WasteItems.Single().Id));

        // Assigning new lists replaces the links: the empty item list must remove the item link,
        // and the node list swaps the first node for the second.
        created.Synonym = "mehutölkki";
        created.Nodes = new List<NodeDto> { secondNode };
        created.WasteItems = new List<WasteItemDto>();
        var updated = await _repositories.WasteSynonyms.UpdateWasteSynonym(created);

        // Reading the synonym back from the store shows the rename was saved and not only echoed
        // in the returned DTO.
        Assert.Equal("mehutölkki", (await _repositories.WasteSynonyms.GetWasteSynonym(created.Id))!.Synonym);
        Assert.Equal(new[] { secondNode.Id }, updated.Nodes.Select(n => n.Id));
        Assert.Empty(updated.WasteItems);
    }

    [Fact]
    public async Task Delete_OfALinkedSynonym_FailsUnlessRelationsGoToo()
    {
        var node = await _fixture.Node("Vaatteet", await _fixture.DocumentType(), await _fixture.TargetGroup());
        var synonym = await _repositories.WasteSynonyms.CreateWasteSynonym(new WasteSynonymDto { Synonym = "rätti", SaveDate = DateTime.UtcNow, Nodes = { node } });

        // A node link blocks a plain delete, which surfaces as a SqlException from the database,
        // and the link must still be there afterwards.
        await Assert.ThrowsAsync<SqlException>(() => _repositories.WasteSynonyms.DeleteWasteSynonym(synonym.Id));
        Assert.Single((await _repositories.WasteSynonyms.GetWasteSynonym(synonym.Id))!.Nodes);

        // With deleteRelations the links are removed too, so the synonym is gone and the node no
        // longer lists it.
        await _repositories.WasteSynonyms.DeleteWasteSynonym(synonym.Id, deleteRelations: true);
        await Assert.ThrowsAsync<RgException>(() => _repositories.WasteSynonyms.GetAsync(synonym.Id));
        Assert.Empty((await _repositories.Nodes.GetNode(node.Id))!.WasteSynonyms);
    }

    [Fact]
    public async Task SearchWasteSynonyms_TakesStarAsWildcard()
    {
        await _repositories.WasteSynonyms.CreateWasteSynonym(new WasteSynonymDto { Synonym = "sanomalehti", SaveDate = DateTime.UtcNow });
        await _repositories.WasteSynonyms.CreateWasteSynonym(new WasteSynonymDto { Synonym = "päivälehti", SaveDate = DateTime.UtcNow });

        // Matching ignores case; a trailing star matches by prefix and a leading star by suffix,
        // with results expected as päivälehti then sanomalehti. Without a star, the partial word
        // sanoma matches nothing.
        Assert.Equal(new[] { "päivälehti" }, (await _repositories.WasteSynonyms.SearchWasteSynonyms("PÄIVÄ*")).Select(s => s.Synonym));
        Assert.Equal(new[] { "päivälehti", "sanomalehti" }, (await _repositories.WasteSynonyms.SearchWasteSynonyms("*lehti")).Select(s => s.Synonym));
        Assert.Empty(await _repositories.WasteSynonyms.SearchWasteSynonyms("sanoma"));
    }
}
