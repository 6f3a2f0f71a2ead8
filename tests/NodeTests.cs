/*
 * Checks the node repository. It covers saving new nodes with their slug, URI and links, reading
 * nodes by ids, by target group and as children, renaming and moving nodes with their URIs,
 * searching, detecting duplicate names, deleting nodes with their versions and notes, and the
 * status derived from a node's versions. As the expected values show, a slug lowercases the name,
 * turns letters with diacritics into plain ones, drops punctuation and joins the words with
 * hyphens. A URI is the parent's URI, a slash, then the slug.
 */
using System.Data.SqlClient;
using Galrodex.RecyclingGuide.Contracts;
using Galrodex.RecyclingGuide.Contracts.Constants;
using Galrodex.RecyclingGuide.Contracts.Database;
using Galrodex.RecyclingGuide.Contracts.Dto;
using Galrodex.RecyclingGuide.Example;

namespace Galrodex.RecyclingGuide.Data.Tests;

[Collection("Database")]
public class NodeTests
{
    private readonly DatabaseFixture _fixture;
    private readonly Repositories _repositories;

    public NodeTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        _repositories = fixture.Repositories;
    }

    [Fact]
    public async Task SaveNewNode_UnderAParent_GetsSlugUriAndLinks()
    {
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType("Ohje");
        var synonym = await _repositories.WasteSynonyms.CreateAsync(new WasteSynonym { Synonym = "purkki", SaveDate = DateTime.UtcNow });
        var item = await _repositories.WasteItems.CreateAsync(new WasteItem { Name = "Lasipurkki", Slug = "lasipurkki", SavedBy = "anna", SaveDate = DateTime.UtcNow });
        var parent = await _fixture.Node("Lasi ja metalli", type, targetGroup);

        // The slug comes out as "varillinen-lasi-o-laatu": ä and ö become a and o, the comma goes,
        // and spaces become hyphens. The parent's URI is "/lasi-ja-metalli", so the full URI is
        // that path followed by a slash and the slug.
        var saved = await _repositories.Nodes.SaveNewNode(new NodeDto
        {
            Name = "Värillinen lasi, ö-laatu", WasteDocumentTypeId = type.Id, ParentNodeId = parent.Id, TargetGroups = { targetGroup },
            WasteSynonyms = { new WasteSynonymDto(synonym) }, WasteItems = { new WasteItemDto(item) }
        });
        var read = (await _repositories.Nodes.GetNode(saved.Id))!;

        Assert.Equal("/lasi-ja-metalli/varillinen-lasi-o-laatu", saved.Uri);
        Assert.Equal(("varillinen-lasi-o-laatu", saved.Uri), (read.Slug, read.Uri));
        Assert.Equal(parent.Id, read.ParentNode!.Id);
        Assert.Equal(new[] { targetGroup.Id }, read.TargetGroups.Select(t => t.Id));
        Assert.Equal(new[] { synonym.Id }, read.WasteSynonyms.Select(s => s.Id));
        Assert.Equal(new[] { item.Id }, read.WasteItems.Select(i => i.Id));
        Assert.Equal(new[] { "Ohje" }, read.WasteDocumentType!.PropertyTypes.Select(p => p.Name));
        // A node with no document versions has the Empty status.
        Assert.Equal(EntityConstants.NodeStatuses.Empty, read.Status);
    }

    [Fact]
    public async Task Nodes_AreReadByIdsByTargetGroupAndAsChildren()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        var type = await _fixture.DocumentType();
        var parent = await _fixture.Node("Vaaralliset jätteet", type, households);
        var first = await _fixture.Node("Akut", type, companies, parent.Id);
        var second = await _fixture.Node("Öljyt", type, households, parent.Id);

        // The ids are given as second then first but come back as first then second.
        var byIds = await _repositories.Nodes.GetNodes(new[] { second.Id, first.Id });
        var all = await _repositories.Nodes.GetAllNodes();
        // The target group id is cast to the EntityConstants.TargetGroups enum. Only the first
        // node is linked to the companies group.
        var ofCompanies = await _repositories.Nodes.GetAllNodes((EntityConstants.TargetGroups)companies.Id);
        var children = await _repositories.Nodes.GetChildren(parent.Id);

        Assert.Equal(new[] { first.Id, second.Id }, byIds.Select(n => n.Id));
        // A subset check is used because the shared database also holds nodes from other tests.
        Assert.Subset(all.Select(n => n.Id).ToHashSet(), new HashSet<int> { parent.Id, first.Id, second.Id });
        Assert.Equal(new[] { first.Id }, ofCompanies.Select(n => n.Id));
        // The children come back as first then second, and each one has its ParentNode filled in.
        Assert.Equal(new[] { first.Id, second.Id }, children.Select(n => n.Id));
        Assert.All(children, c => Assert.Equal(parent.Id, c.ParentNode!.Id));
    }

    [Fact]
    public async Task UpdateNode_RenamesSlugAndUriAndReplacesLinks()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        var type = await _fixture.DocumentType();
        var parent = await _fixture.Node("Paperi", type, households);
        var node = await _fixture.Node("Kartonki", type, households, parent.Id);
        var synonym = await _repositories.WasteSynonyms.CreateAsync(new WasteSynonym { Synonym = "pahvi", SaveDate = DateTime.UtcNow });
        await _repositories.NodeWasteSynonyms.CreateAsync(new NodeWasteSynonym { NodeId = node.Id, WasteSynonymId = synonym.Id });

        node.Name = "Kartonki ja pahvi";
        node.TargetGroups = new List<TargetGroupDto> { companies };
        // The new target group list replaces the old one, and the empty synonym list removes the
        // link made above.
        node.WasteSynonyms = new List<WasteSynonymDto>();
        var updated = await _repositories.Nodes.UpdateNode(node);
        var read = (await _repositories.Nodes.GetNode(node.Id))!;

        // Renaming recomputes the slug, and the URI keeps the parent's path.
        Assert.Equal("/paperi/kartonki-ja-pahvi", updated.Uri);
        Assert.Equal(("kartonki-ja-pahvi", "/paperi/kartonki-ja-pahvi"), (read.Slug, read.Uri));
        Assert.Equal(new[] { companies.Id }, read.TargetGroups.Select(t => t.Id));
        Assert.Empty(read.WasteSynonyms);
    }

    [Fact]
    public async Task SetNewParentNodes_RebuildsTheUrisOfTheMovedNodeAndOfTheIdsGiven()
    {
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType();
        var oldParent = await _fixture.Node("Muovi", type, targetGroup);
        var newParent = await _fixture.Node("Pakkaukset", type, targetGroup);
        var moved = await _fixture.Node("Kalvot", type, targetGroup, oldParent.Id);
        var child = await _fixture.Node("Kutistekalvo", type, targetGroup, moved.Id);

        // The moved node gets the new parent and a rebuilt URI. The child's URI is rebuilt only
        // because its id is in the third argument.
        await _repositories.Nodes.SetNewParentNodes(new[] { moved.Id }, newParent.Id, new[] { child.Id });

        Assert.Equal("/pakkaukset/kalvot", (await _repositories.Nodes.GetNode(moved.Id))!.Uri);
        Assert.Equal("/pakkaukset/kalvot/kutistekalvo", (await _repositories.Nodes.GetNode(child.Id))!.Uri);
    }

    [Fact]
    public async Task RecreateUrisForNodes_RebuildsADescendantAfterItsParentIsRenamed()
    {
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType();
        var parent = await _fixture.Node("Puu", type, targetGroup);
        var child = await _fixture.Node("Laudat", type, targetGroup, parent.Id);
        parent.Name = "Puujäte";
        await _repositories.Nodes.UpdateNode(parent);
        // Renaming a parent does not rewrite its children's URIs, so the child keeps the old path
        // until RecreateUrisForNodes runs.
        Assert.Equal("/puu/laudat", (await _repositories.Nodes.GetNode(child.Id))!.Uri);

        await _repositories.Nodes.RecreateUrisForNodes(new[] { child.Id });

        // The rebuilt URI takes the parent's new slug, "puujate".
        Assert.Equal("/puujate/laudat", (await _repositories.Nodes.GetNode(child.Id))!.Uri);
    }

    [Fact]
    public async Task SearchNodes_FiltersByTypeTargetGroupAndWildcardAndCountsChildren()
    {
        var households = await _fixture.TargetGroup();
        var companies = await _fixture.TargetGroup("Yritykset");
        var type = await _fixture.DocumentType();
        var node = await _fixture.Node("Sähkölaitteet", type, households);
        await _fixture.Node("Sähkölaitteet yrityksille", type, companies);
        // This child uses the fixture's FractionType, document type 2, so it counts toward
        // FractionCount. The next child, of another type, does not count.
        await _fixture.Node("Pienlaitteet", _fixture.FractionType, households, node.Id);
        await _fixture.Node("Ohjeet", type, households, node.Id);
        var item = await _repositories.WasteItems.CreateAsync(new WasteItem { Name = "Puhelin", Slug = "puhelin", SavedBy = "anna", SaveDate = DateTime.UtcNow });
        await _repositories.WasteItemNodes.CreateAsync(new WasteItemNode { NodeId = node.Id, WasteItemId = item.Id });

        // The companies node also matches the pattern, but the target-group filter removes it,
        // which leaves only this node.
        var found = (await _repositories.Nodes.SearchNodes(new[] { type.Id }, households.Id, "Sähkö*")).Single();

        Assert.Equal(node.Id, found.Id);
        // One fraction child comes from the FractionType node, and one waste item comes from the
        // WasteItemNodes link.
        Assert.Equal((1, 1), (found.FractionCount, found.WasteCount));
        // An empty type array and a null target group filter nothing, so both nodes whose names
        // start with "Sähkölaitteet" match.
        Assert.Equal(2, (await _repositories.Nodes.SearchNodes(Array.Empty<int>(), null, "Sähkölaitteet*")).Count());
        // No node of the fraction type has a name that starts with "Sähkö", so the search is
        // empty.
        Assert.Empty(await _repositories.Nodes.SearchNodes(new[] { _fixture.FractionType.Id }, null, "Sähkö*"));
    }

    [Fact]
    public async Task CheckNameDuplicate_IgnoresCaseWithinTypeAndTargetGroup()
    {
        var targetGroup = await _fixture.TargetGroup();
        var other = await _fixture.TargetGroup("Yritykset");
        var type = await _fixture.DocumentType();
        await _fixture.Node("Tekstiilit", type, targetGroup);

        // The match ignores case but only within the same type and target group, so the same name
        // under another target group is not a duplicate.
        Assert.True(await _repositories.Nodes.CheckNameDuplicateForTargetGroup("TEKSTIILIT", type.Id, targetGroup.Id));
        Assert.False(await _repositories.Nodes.CheckNameDuplicateForTargetGroup("Tekstiilit", type.Id, other.Id));
    }

    [Fact]
    public async Task DeleteNodes_RemovesVersionsLinksAndNotesButFailsWholeForANodeWithChildren()
    {
        var targetGroup = await _fixture.TargetGroup();
        var type = await _fixture.DocumentType("Ohje");
        var parent = await _fixture.Node("Rakennusjäte", type, targetGroup);
        var child = await _fixture.Node("Kipsi", type, targetGroup, parent.Id);
        var version = await _repositories.DocumentVersions.CreateDraftFromNode(parent, "anna");
        await _repositories.InternalNotes.CreateAsync(new InternalNote { NodeId = parent.Id, Data = "huom", SaveDate = DateTime.UtcNow, SavedBy = "anna" });

        // The parent still has a child, so the delete throws a SqlException. The parent's version
        // and note still exist afterwards, so nothing of the failed delete remains.
        await Assert.ThrowsAsync<SqlException>(() => _repositories.Nodes.DeleteNodes(new[] { parent.Id }, _repositories.DocumentVersions));
        Assert.Single(await _repositories.DocumentVersions.GetWasteDocumentVersionsForNode(parent));
        Assert.Single(await _repositories.InternalNotes.GetInternalNotesForNode(parent.Id));

        // With the child in the same call, the delete succeeds. The parent's draft version and
        // internal note are removed with the nodes.
        await _repositories.Nodes.DeleteNodes(new[] { child.Id, parent.Id }, _repositories.DocumentVersions);

        await Assert.ThrowsAsync<RgException>(() => _repositories.Nodes.GetAsync(parent.Id));
        await Assert.ThrowsAsync<RgException>(() => _repositories.Nodes.GetAsync(child.Id));
        await Assert.ThrowsAsync<RgException>(() => _repositories.DocumentVersions.GetAsync(version!.Id));
        Assert.Empty(await _repositories.InternalNotes.GetInternalNotesForNode(parent.Id));
    }

    [Fact]
    public async Task Status_FollowsTheNodesVersions()
    {
        var node = await _fixture.Node("Metalli", await _fixture.DocumentType(), await _fixture.TargetGroup());
        // Re-reads the node so that each status check sees what is stored.
        async Task<NodeDto> Read() => (await _repositories.Nodes.GetNode(node.Id))!;
        Assert.Equal(EntityConstants.NodeStatuses.Empty, (await Read()).Status);

        var first = (await _repositories.DocumentVersions.CreateDraftFromNode(node, "anna"))!;
        Assert.Equal(EntityConstants.NodeStatuses.Draft, (await Read()).Status);

        // A future publish date on the draft gives the status DraftScheduledToPublish and fills
        // PublishAt.
        await _repositories.DocumentVersions.SchedulePublishWasteDocumentForNode(first.Id, node.Id, DateTime.UtcNow.AddDays(1));
        var scheduled = await Read();
        Assert.Equal(EntityConstants.NodeStatuses.DraftScheduledToPublish, scheduled.Status);
        Assert.NotNull(scheduled.PublishAt);

        await _repositories.DocumentVersions.PublishWasteDocument(first.Id, node.Id);
        var published = await Read();
        Assert.Equal(EntityConstants.NodeStatuses.Published, published.Status);
        // PublishedVersionUser is the user who saved the published version.
        Assert.Equal("anna", published.PublishedVersionUser!.Id);

        await Task.Delay(20);
        // A new draft by another user on top of the published version gives Draft status, and both
        // flags are true. The published user and date still refer to the first version.
        await _repositories.DocumentVersions.CreateDraftFromNode(node, "ville");
        var draftOnPublished = await Read();
        Assert.Equal(EntityConstants.NodeStatuses.Draft, draftOnPublished.Status);
        Assert.True(draftOnPublished.HasPublishedDocument && draftOnPublished.HasDraftDocument);
        Assert.Equal(("anna", published.PublishedVersionDate), (draftOnPublished.PublishedVersionUser!.Id, draftOnPublished.PublishedVersionDate));
    }
}
