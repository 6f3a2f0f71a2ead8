/*
 * Runs the waste item repository against the database supplied by the shared fixture, which also
 * creates the target groups, document types and nodes to link. Each test builds its own rows,
 * calls repository methods and checks the DTOs they return. Together they fix the slug and
 * description rules, link replacement on update, wildcard search by target group, and moving,
 * disconnecting and deleting items.
 */
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;

namespace Galrodex.RecyclingGuide.Data.Tests;

/// <summary>
/// Membership in the Database collection makes xUnit give every class in it the same
/// DatabaseFixture instance and keeps those classes from running in parallel with each other.
/// </summary>
[Collection("Database")]
public class WasteItemTests
{
    private readonly DatabaseFixture _fixture;
    private readonly Repositories _repositories;

    public WasteItemTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        _repositories = fixture.Repositories;
    }

    /// <summary>
    /// Saves an item with one target group, linked to any given nodes and saved by anna, and
    /// returns the DTO that CreateWasteItem gives back.
    /// </summary>
    private async Task<WasteItemDto> Item(string name, TargetGroupDto targetGroup, params NodeDto[] nodes)
    {
        var item = new WasteItemDto { Name = name, SavedBy = "anna", TargetGroups = { targetGroup } };
        item.Nodes.AddRange(nodes);
        return await _repositories.WasteItems.CreateWasteItem(item);
    }

    [Fact]
    public async Task CreateWasteItem_WritesSlugLinksSynonymsAndNotes()
    {
        var targetGroup = await _fixture.TargetGroup();
        var node = await _fixture.Node("Paristot ja akut", await _fixture.DocumentType(), targetGroup);
        var treatment = await _repositories.WasteTreatments.CreateAsync(new WasteTreatment { TreatmentName = "Kierrätys", TargetGroupId = targetGroup.Id });
        var instruction = await _repositories.DisposalInstructions.CreateAsync(new DisposalInstruction { DisposalInstructionName = "Palauta kauppaan" });
        // This synonym is saved on its own first, so the item below links one existing synonym and
        // creates one new synonym in the same call.
        var existing = await _repositories.WasteSynonyms.CreateAsync(new WasteSynonym { Synonym = "patteri", SaveDate = DateTime.UtcNow });

        var created = await _repositories.WasteItems.CreateWasteItem(new WasteItemDto
        {
            Name = "Nappiparisto (litium)", WasteItemDescription = "<p></p>", SavedBy = "anna",
            TargetGroups = { targetGroup }, Nodes = { node }, WasteTreatments = { new(treatment) }, DisposalInstructions = { new(instruction) },
            WasteSynonyms = { new(existing), new() { Synonym = "nappipatteri" } }, InternalNotes = { new() { Data = "tarkista" } }
        });

        // Slug worked from the name: Nappiparisto (litium) is lowercased, the parentheses are
        // dropped and the space becomes a hyphen, giving nappiparisto-litium. A description that
        // is only an empty paragraph counts as no description.
        Assert.Equal("nappiparisto-litium", created.Slug);
        Assert.False(created.HasDescription);
        Assert.Equal((targetGroup.Id, node.Id, treatment.Id, instruction.Id),
            (created.TargetGroups.Single().Id, created.Nodes.Single().Id, created.WasteTreatments.Single().Id, created.DisposalInstructions.Single().Id));
        // Both the existing synonym and the new one must be linked, and sorting keeps the check
        // independent of read order.
        Assert.Equal(new[] { "nappipatteri", "patteri" }, created.WasteSynonyms.Select(s => s.Synonym).Order());
        // The note was given no saver, so it must take anna from the item.
        Assert.Equal(("tarkista", "anna"), (created.InternalNotes.Single().Data, created.InternalNotes.Single().SavedBy));
    }

    [Fact]
    public async Task WasteItems_AreReadByIdsSearchedAndReadByNode()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        var node = await _fixture.Node("Lääkkeet", await _fixture.DocumentType(), households);
        var pills = await Item("Lääkejäte tabletit", households, node);
        var syringes = await Item("Lääkejäte neulat", companies);
        // The generic UpdateAsync stores the description, so the read by ids below reports
        // HasDescription for the syringes.
        syringes.WasteItemDescription = "<p>Neulat purkissa</p>";
        await _repositories.WasteItems.UpdateAsync(syringes);

        var byIds = (await _repositories.WasteItems.GetWasteItems(new[] { pills.Id, syringes.Id })).ToList();
        // The star acts as a wildcard, and the companies group filters out the pills, which belong
        // to households.
        var searched = await _repositories.WasteItems.SearchWasteItems(companies.Id, "Lääkejäte*");
        var byNode = await _repositories.WasteItems.GetWasteItemsByNode(node.Id);

        Assert.Equal(new[] { pills.Id, syringes.Id }, byIds.Select(i => i.Id).Order());
        Assert.True(byIds.Single(i => i.Id == syringes.Id).HasDescription);
        Assert.Equal(new[] { syringes.Id }, searched.Select(i => i.Id));
        // With no target group and no star, the same word finds nothing.
        Assert.Empty(await _repositories.WasteItems.SearchWasteItems(null, "Lääkejäte"));
        Assert.Equal(new[] { pills.Id }, byNode.Select(i => i.Id));
    }

    [Fact]
    public async Task UpdateWasteItem_ReplacesLinksAddsANoteAndUpdatesAnOldOne()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        var type = await _fixture.DocumentType();
        var oldNode = await _fixture.Node("Puutarhajäte", type, households);
        var newNode = await _fixture.Node("Risut", type, households);
        var item = await _repositories.WasteItems.CreateWasteItem(new WasteItemDto
        {
            Name = "Oksat", SavedBy = "anna", TargetGroups = { households }, Nodes = { oldNode }, InternalNotes = { new() { Data = "vanha" } }
        });

        item.Name = "Oksat ja risut";
        item.SavedBy = "ville";
        item.TargetGroups = new List<TargetGroupDto> { companies };
        item.Nodes = new List<NodeDto> { newNode };
        // The first note is built from the stored one with new text, and the second is new; after
        // the update both must carry the new saver ville.
        item.InternalNotes = new List<InternalNoteDto> { new(item.InternalNotes.Single()) { Data = "muutettu" }, new() { Data = "uusi" } };
        var updated = await _repositories.WasteItems.UpdateWasteItem(item);

        // The slug is rebuilt from the new name, and the link lists are replaced rather than
        // merged.
        Assert.Equal("oksat-ja-risut", updated.Slug);
        Assert.Equal((companies.Id, newNode.Id), (updated.TargetGroups.Single().Id, updated.Nodes.Single().Id));
        Assert.Equal(new[] { "muutettu", "uusi" }, updated.InternalNotes.Select(n => n.Data).Order());
        Assert.All(updated.InternalNotes, n => Assert.Equal("ville", n.SavedBy));
    }

    [Fact]
    public async Task WasteItems_AreMovedDisconnectedAndDeleted()
    {
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType();
        var from = await _fixture.Node("Elektroniikka", type, targetGroup);
        var to = await _fixture.Node("Pienelektroniikka", type, targetGroup);
        var phone = await Item("Puhelin", targetGroup, from);
        var charger = await Item("Laturi", targetGroup, from);

        var moved = await _repositories.WasteItems.MoveWasteItems(new[] { phone.Id }, from.Id, to.Id);
        Assert.Equal(to.Id, moved.Single().Nodes.Single().Id);

        // Each inner array is an item id followed by a node id. With the phone moved away and the
        // charger disconnected, the old node has no items left.
        await _repositories.WasteItems.DisconnectWasteItems(new[] { new[] { charger.Id, from.Id } });
        Assert.Empty(await _repositories.WasteItems.GetWasteItemsByNode(from.Id));

        // After deletion, a read throws RgException, a second delete throws ArgumentException, and
        // the item's node link is gone too.
        await _repositories.WasteItems.DeleteWasteItem(phone.Id);
        await Assert.ThrowsAsync<RgException>(() => _repositories.WasteItems.GetAsync(phone.Id));
        await Assert.ThrowsAsync<ArgumentException>(() => _repositories.WasteItems.DeleteWasteItem(phone.Id));
        Assert.Empty(await _repositories.WasteItems.GetWasteItemsByNode(to.Id));
    }
}
